using System.Windows;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class MonitorPickerWindow : Window
{
    internal static MonitorInfo? Pick(string prompt) => throw new NotImplementedException();
}
