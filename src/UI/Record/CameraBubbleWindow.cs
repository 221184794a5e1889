using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelbeNor.Recording;
using MelbeNor.UI.Overlays;

namespace MelbeNor.UI.Record;

/// <summary>
/// A round, draggable preview of the camera while recording, at the bottom right of the screen.
/// It is left out of the capture: the recorder draws the camera into the video itself.
/// </summary>
internal sealed class CameraBubbleWindow : Window
{
    private const double Diameter = 180;

    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(66) };
    private CameraCaptureService? _camera;
    private WriteableBitmap? _bitmap;

    internal CameraBubbleWindow()
    {
        OverlayWindows.MakeFloating(this);
        Width = Height = Diameter;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Diameter - 24;
        Top = area.Bottom - Diameter - 24;
        Cursor = Cursors.SizeAll;

        var face = new Grid
        {
            Clip = new EllipseGeometry(new Point(Diameter / 2, Diameter / 2), Diameter / 2, Diameter / 2),
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1B, 0x1B)),
        };
        face.Children.Add(new TextBlock
        {
            Text = RxGlyphs.Text(RX.Camera),
            FontFamily = new FontFamily(RxGlyphs.FontFamily),
            FontSize = 36,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        face.Children.Add(_image);
        face.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = Brushes.White, StrokeThickness = 2 });
        Content = face;

        MouseLeftButtonDown += (_, _) => DragMove();
        SourceInitialized += (_, _) => OverlayWindows.ExcludeFromCapture(this);
        _poll.Tick += (_, _) => ShowFrame();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _poll.Start();
            else _poll.Stop();
        };
        Closed += (_, _) => _poll.Stop();
    }

    /// <summary>The camera whose latest frame the bubble shows.</summary>
    internal void AttachCamera(CameraCaptureService camera) => _camera = camera;

    private void ShowFrame()
    {
        if (_camera?.SnapshotBgra() is not { } frame) return;
        var (pixels, width, height) = frame;
        if (width <= 0 || height <= 0 || pixels.Length < width * height * 4) return;
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            // Bgr32 reads the same four bytes a pixel but ignores the fourth, which some cameras
            // leave at 0.
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            _image.Source = _bitmap;
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
    }
}
