using System.Windows;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class CountdownOverlayWindow : Window
{
    internal static Task RunAsync(int seconds) => throw new NotImplementedException();
}
