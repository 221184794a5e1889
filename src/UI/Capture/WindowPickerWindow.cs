using System.Windows;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class WindowPickerWindow : Window
{
    internal static WindowEntry? Pick(string prompt) => throw new NotImplementedException();
}
