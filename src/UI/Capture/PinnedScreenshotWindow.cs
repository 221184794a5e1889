using System.Windows;
using System.Windows.Media.Imaging;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class PinnedScreenshotWindow : Window
{
    internal PinnedScreenshotWindow(BitmapSource image) => throw new NotImplementedException();
}
