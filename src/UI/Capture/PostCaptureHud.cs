using System.Windows;
using System.Windows.Media.Imaging;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class PostCaptureHud : Window
{
    internal PostCaptureHud(BitmapSource image, string filePath, Action open, Action copy, Action saveAs, Action pin, Action delete)
        => throw new NotImplementedException();
}
