using MelbeNor.UI;

namespace MelbeNor.Capture;

/// <summary>Lets the user choose one open window to capture, listed front to back.</summary>
internal sealed class WindowPickerWindow : CapturePickerWindow
{
    private WindowPickerWindow(string prompt, IEnumerable<WindowEntry> windows) : base(prompt)
    {
        foreach (var w in windows)
            AddChoice(w, RX.Window, w.Title, $"{w.AppName} · {(int)w.Bounds.Width} × {(int)w.Bounds.Height}");
    }

    /// <summary>Modal; null when cancelled.</summary>
    internal static WindowEntry? Pick(string prompt)
        => new WindowPickerWindow(prompt, CaptureEngine.EnumerateWindows()).ShowPick<WindowEntry>();
}
