/*
 * Holds what an application picker displays: a prompt plus one tile per application. Each tile
 * carries a representative window, the app name and a window-count label built once in its
 * constructor.
 */
using MelbeNor.Core;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Capture;

namespace MelbeNor.Capture;

/// <summary>ViewModel passed to ApplicationPickerWindow.</summary>
internal sealed class ApplicationPickerVm
{
    public string Prompt       { get; }
    public List<AppTileVm> Applications { get; }

    public ApplicationPickerVm(string prompt, List<AppTileVm> apps) { Prompt = prompt; Applications = apps; }
}

internal sealed class AppTileVm
{
    public WindowEntry Window          { get; }
    public string      AppName         { get; }
    public string      WindowCountLabel { get; }

    public AppTileVm(string appName, WindowEntry representative, int windowCount)
    {
        AppName          = appName;
        Window           = representative;
        // A count of 1 gives "1 window". Every other count, including 0, takes the plural form, so
        // 3 gives "3 windows".
        WindowCountLabel = windowCount == 1 ? "1 window" : $"{windowCount} windows";
    }
}
