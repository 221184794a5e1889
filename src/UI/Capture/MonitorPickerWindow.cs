using MelbeNor.UI;

namespace MelbeNor.Capture;

/// <summary>Lets the user choose the monitor a full-screen capture takes; primary first.</summary>
internal sealed class MonitorPickerWindow : CapturePickerWindow
{
    private MonitorPickerWindow(MonitorPickerVm vm) : base(vm.Prompt)
    {
        foreach (var tile in vm.Monitors)
            AddChoice(tile.Monitor, RX.Computer, tile.Label,
                $"{tile.ResolutionLabel} · {tile.DeviceName} {tile.PrimaryLabel}".TrimEnd());
    }

    /// <summary>Modal; null when cancelled.</summary>
    internal static MonitorInfo? Pick(string prompt)
    {
        var tiles = MonitorEnumerator.GetAll().Select(m => new MonitorTileVm(m)).ToList();
        return new MonitorPickerWindow(new MonitorPickerVm(prompt, tiles)).ShowPick<MonitorInfo>();
    }
}
