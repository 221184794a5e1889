using MelbeNor.UI;

namespace MelbeNor.Capture;

/// <summary>
/// Lets the user choose an application; the answer is that application's front-most window, which
/// the caller captures.
/// </summary>
internal sealed class ApplicationPickerWindow : CapturePickerWindow
{
    private ApplicationPickerWindow(ApplicationPickerVm vm) : base(vm.Prompt)
    {
        foreach (var app in vm.Applications)
            AddChoice(app.Window, RX.Window, app.AppName, app.WindowCountLabel);
    }

    /// <summary>Modal; null when cancelled.</summary>
    internal static WindowEntry? Pick(string prompt)
    {
        // EnumWindows lists windows front to back, so each group's first window is the one in front.
        var apps = CaptureEngine.EnumerateWindows()
            .GroupBy(w => w.AppName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppTileVm(g.Key, g.First(), g.Count()))
            .OrderBy(a => a.AppName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new ApplicationPickerWindow(new ApplicationPickerVm(prompt, apps)).ShowPick<WindowEntry>();
    }
}
