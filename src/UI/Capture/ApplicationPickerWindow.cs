using System.Windows;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class ApplicationPickerWindow : Window
{
    internal static WindowEntry? Pick(string prompt) => throw new NotImplementedException();
}
