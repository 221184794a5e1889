/*
 * Builds a borderless, semi-transparent, topmost window that shows a scaled copy of an image.
 * After Show, the window is marked at the Win32 level as layered, click-through, tool-window and
 * non-activating, and is placed beside the cursor. Cursor positions arrive in screen pixels and
 * are converted to WPF units using factors read once from the anchor visual's presentation source.
 * MoveToCursor can be called again to reposition the ghost, and Dispose closes the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace MelbeNor.UI;

/// <summary>
/// A small ghost of a dragged capture that follows the cursor. Borderless,
/// non-activating, click-through, so the source window's drag session and
/// WPF's drop hit-testing still see the real window under the ghost.
/// </summary>
internal sealed class DragGhost : IDisposable
{
    /// <summary>
    /// Extended-style index and flags that Show ORs into the window's existing extended style.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private readonly Window _win;
    // screen px -> DIP; exact under per-monitor DPI awareness
    private readonly double _dipX;
    private readonly double _dipY;

    public DragGhost(BitmapSource image, Visual anchor, double maxSize = 180)
    {
        // The image only shrinks, never grows: a 360x240 image with maxSize 180 gets scale 0.5 and
        // becomes 180x120, while a 100x80 image keeps scale 1.
        double scale = Math.Min(1.0, maxSize / Math.Max(image.PixelWidth, image.PixelHeight));
        double w = image.PixelWidth * scale;
        double h = image.PixelHeight * scale;

        // At 150% scaling M11 is about 0.667, so cursor pixel 300 maps to 200 units; an anchor
        // with no presentation source falls back to identity, meaning no conversion.
        var dpi = PresentationSource.FromVisual(anchor)?.CompositionTarget?.TransformFromDevice
                  ?? Matrix.Identity;
        _dipX = dpi.M11 == 0 ? 1 : dpi.M11;
        _dipY = dpi.M22 == 0 ? 1 : dpi.M22;

        _win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            IsHitTestVisible = false,    // click-through: drop targets below get the events
            Focusable = false,
            ShowActivated = false,
            Topmost = true,
            Opacity = 0.85,
            Width = w + 10,              // border + padding + shadow bleed
            Height = h + 10,
            Content = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x54, 0xC4, 0xFC)),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 2,
                    Opacity = 0.30,
                    Color = Colors.Black
                },
                Child = new Image { Source = image, Stretch = Stretch.Uniform, Width = w, Height = h }
            }
        };
    }

    public void Show()
    {
        _win.Show();
        // The handle exists only once the window has been shown, so the styles are set after Show;
        // the transparent flag makes the OS pass mouse input through to the windows below.
        var hwnd = new WindowInteropHelper(_win).Handle;
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        MoveToCursor();
    }

    public void MoveToCursor()
    {
        // If the cursor position can't be read, the ghost stays where it last was.
        if (!GetCursorPos(out var pt)) return;
        _win.Left = pt.X * _dipX + 14;   // offset so the ghost trails the cursor
        _win.Top = pt.Y * _dipY + 18;
    }

    public void Dispose()
    {
        try { _win.Close(); } catch { }
    }
}
