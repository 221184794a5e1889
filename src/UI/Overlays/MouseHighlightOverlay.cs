using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace MelbeNor.UI.Overlays;

/// <summary>
/// A soft yellow spot that follows the mouse while it is shown, with a ring that pulses on every
/// click (red for the left button, blue for the right), so viewers of a recording see where the
/// pointer is and what it clicks. It follows a low-level mouse hook and lets every click through.
/// </summary>
internal sealed class MouseHighlightOverlay : HookOverlayWindow
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204;
    private const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    private const double Diameter = 56;

    private readonly Ellipse _spot = new() { Fill = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xD6, 0x00)) };
    private readonly Ellipse _ring = new() { StrokeThickness = 3, Opacity = 0, RenderTransformOrigin = new Point(0.5, 0.5) };
    private readonly ScaleTransform _ringScale = new();
    private nint _hwnd;
    private int _halfPixels = (int)(Diameter / 2);

    public MouseHighlightOverlay() : base(WH_MOUSE_LL)
    {
        Width = Height = Diameter;
        _ring.RenderTransform = _ringScale;
        Content = new Grid { IsHitTestVisible = false, Children = { _spot, _ring } };
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            var toPixels = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
            _halfPixels = (int)(Diameter * toPixels.M11 / 2);
        };
    }

    /// <summary>Hidden until the first mouse event says where the pointer is.</summary>
    protected override void OnShown() => _spot.Opacity = 0;

    protected override void OnInput(nint message, nint data)
    {
        if (_hwnd == 0) return;
        // MSLLHOOKSTRUCT starts with the pointer position in screen pixels.
        int x = Marshal.ReadInt32(data), y = Marshal.ReadInt32(data, 4);
        NativeMethods.SetWindowPos(_hwnd, 0, x - _halfPixels, y - _halfPixels, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        _spot.Opacity = 1;
        if (message == WM_LBUTTONDOWN) Pulse(Colors.Red);
        else if (message == WM_RBUTTONDOWN) Pulse(Colors.DodgerBlue);
    }

    private void Pulse(Color color)
    {
        _ring.Stroke = new SolidColorBrush(color);
        var duration = TimeSpan.FromMilliseconds(400);
        _ring.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, duration));
        var grow = new DoubleAnimation(0.4, 1, duration);
        _ringScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        _ringScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }
}
