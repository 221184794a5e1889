using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;

namespace MelbeNor.Capture;

/// <summary>
/// Region capture over a still of the whole desktop: every monitor is captured first and shown
/// dimmed, the user drags a rectangle, and that part of the still is the capture. Esc or a right
/// click cancels.
/// </summary>
internal sealed class RegionSelectorWindow : Window
{
    /// <summary>The last region picked, in screen pixels, for "capture previous area".</summary>
    internal static Rect? LastRegion { get; private set; }

    private readonly Int32Rect _desktop;
    private readonly BitmapSource _still;
    private readonly Grid _root = new();
    private readonly RectangleGeometry _whole = new();
    private readonly RectangleGeometry _selection = new();
    private readonly TextBlock _size = new() { Foreground = Brushes.White, FontSize = 12 };
    private readonly Border _sizeTag;
    private Point? _start;
    private Int32Rect? _picked;

    /// <summary>Modal; the picked part of the desktop, or null when cancelled.</summary>
    internal static CaptureResult? PickForCaptureWithImage()
    {
        var desktop = VirtualScreen();
        var still = CaptureRegionDirect(new Rect(desktop.X, desktop.Y, desktop.Width, desktop.Height));
        if (still is null) return null;

        var window = new RegionSelectorWindow(still.Image, desktop);
        window.ShowDialog();
        if (window._picked is not { } p) return null;

        LastRegion = new Rect(desktop.X + p.X, desktop.Y + p.Y, p.Width, p.Height);
        var part = new CroppedBitmap(still.Image, p);
        part.Freeze();
        return new CaptureResult(part, "Region", p.Width, p.Height);
    }

    /// <summary>Captures a region given in screen pixels, with no selection.</summary>
    internal static CaptureResult? CaptureRegionDirect(Rect region)
    {
        var engine = (Application.Current as MelbeNor.App.CaldafenApp)?.GetService<CaptureEngine>();
        // The copy runs on a pool thread and never needs this one, so waiting here cannot deadlock.
        return engine?.CaptureRegionAsync(region).GetAwaiter().GetResult();
    }

    private RegionSelectorWindow(BitmapSource still, Int32Rect desktop)
    {
        _still = still;
        _desktop = desktop;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Cursor = Cursors.Cross;
        Background = Brushes.Black;

        var dim = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
            Data = new GeometryGroup { FillRule = FillRule.EvenOdd, Children = { _whole, _selection } },
        };
        var outline = new Path { Stroke = new SolidColorBrush(Color.FromRgb(0x54, 0xC4, 0xFC)), StrokeThickness = 1.5, Data = _selection };
        _sizeTag = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = _size,
        };
        var hint = new Border
        {
            Background = _sizeTag.Background,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Child = new TextBlock { Text = "Drag to select an area · Esc to cancel", Foreground = Brushes.White, FontSize = 13 },
        };
        _root.Children.Add(new Image { Source = still, Stretch = Stretch.Fill });
        _root.Children.Add(dim);
        _root.Children.Add(outline);
        _root.Children.Add(_sizeTag);
        _root.Children.Add(hint);
        _root.SizeChanged += (_, _) => _whole.Rect = new Rect(0, 0, _root.ActualWidth, _root.ActualHeight);
        Content = _root;

        // Placed once the handle exists, when the pixel-to-unit scale is known, so the window covers
        // every monitor; the still is stretched over it and positions map back by proportion.
        SourceInitialized += (_, _) =>
        {
            var toUnits = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toUnits.Transform(new Point(_desktop.X, _desktop.Y));
            var size = toUnits.Transform(new Vector(_desktop.Width, _desktop.Height));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X;
            Height = size.Y;
        };
        Loaded += (_, _) => { Activate(); Focus(); };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        base.OnKeyDown(e);
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) => Close();

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _start = e.GetPosition(_root);
        CaptureMouse();
        Track(_start.Value);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_start is not null) Track(e.GetPosition(_root));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_start is null) return;
        ReleaseMouseCapture();
        var px = ToPixels(_start.Value, e.GetPosition(_root));
        _start = null;
        // A click or a tiny drag is taken as a slip: the selection starts over.
        if (px.Width < 4 || px.Height < 4)
        {
            _selection.Rect = Rect.Empty;
            _sizeTag.Visibility = Visibility.Collapsed;
            return;
        }
        _picked = px;
        Close();
    }

    private void Track(Point current)
    {
        var r = new Rect(_start!.Value, current);
        _selection.Rect = r;
        var px = ToPixels(_start.Value, current);
        _size.Text = $"{px.Width} × {px.Height}";
        _sizeTag.Margin = new Thickness(r.X, Math.Max(0, r.Y - 24), 0, 0);
        _sizeTag.Visibility = Visibility.Visible;
    }

    /// <summary>The dragged rectangle in the still's pixels, kept inside the still.</summary>
    private Int32Rect ToPixels(Point a, Point b)
    {
        double sx = _still.PixelWidth / Math.Max(1, _root.ActualWidth);
        double sy = _still.PixelHeight / Math.Max(1, _root.ActualHeight);
        int x1 = Math.Clamp((int)Math.Round(Math.Min(a.X, b.X) * sx), 0, _still.PixelWidth);
        int y1 = Math.Clamp((int)Math.Round(Math.Min(a.Y, b.Y) * sy), 0, _still.PixelHeight);
        int x2 = Math.Clamp((int)Math.Round(Math.Max(a.X, b.X) * sx), 0, _still.PixelWidth);
        int y2 = Math.Clamp((int)Math.Round(Math.Max(a.Y, b.Y) * sy), 0, _still.PixelHeight);
        return new Int32Rect(x1, y1, x2 - x1, y2 - y1);
    }

    /// <summary>The rectangle around all monitors, in screen pixels.</summary>
    private static Int32Rect VirtualScreen() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));

    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
}
