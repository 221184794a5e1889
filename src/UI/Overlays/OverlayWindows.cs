using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MelbeNor.UI.Overlays;

/// <summary>Window styles the recording windows and overlays share.</summary>
internal static class OverlayWindows
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// <summary>A borderless, transparent, topmost window of its own, outside the taskbar.</summary>
    internal static void MakeFloating(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.Topmost = true;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.ResizeMode = ResizeMode.NoResize;
    }

    /// <summary>Clicks pass through the window to what lies under it, and it never takes focus.</summary>
    internal static void MakeClickThrough(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        NativeMethods.SetWindowLong(hwnd, GWL_EXSTYLE,
            NativeMethods.GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// Leaves the window out of screen captures, so the recording controls never show in the video.
    /// Before Windows 10 2004 the call fails and the window is recorded as it is.
    /// </summary>
    internal static void ExcludeFromCapture(Window window) =>
        NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(window).Handle, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>A rectangle in screen pixels as WPF units, once the window has its handle.</summary>
    internal static Rect ToUnits(Window window, Rect pixels)
    {
        var toUnits = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(toUnits.Transform(pixels.TopLeft), toUnits.Transform(pixels.BottomRight));
    }
}
