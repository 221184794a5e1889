using System.Windows;

namespace MelbeNor.Capture;

/// <summary>
/// Keeps the main window out of the picture: a capture begun while it shows (from its own page, or
/// after the tray brought it up) hides it until the screen is read, then shows it again.
/// </summary>
internal static class MainWindowOutOfCapture
{
    private static Window? _hidden;

    /// <summary>Hides the main window if it shows, and waits until it has left the screen.</summary>
    internal static async Task HideAsync()
    {
        if ((Application.Current as MelbeNor.App.CaldafenApp)?.GetService<MelbeNor.UI.Main.MainWindow>() is not { IsVisible: true } main) return;
        main.Hide();
        _hidden = main;
        // Windows fades a hidden window out; the screen is read once it is gone.
        await Task.Delay(250);
    }

    /// <summary>Shows the main window again if <see cref="HideAsync"/> hid it.</summary>
    internal static void Restore()
    {
        _hidden?.Show();
        _hidden = null;
    }
}
