/*
 * Takes screenshots of a screen rectangle, a monitor or a window with Win32 GDI, and lists the
 * visible top-level windows a user could pick from. Each async entry point runs the synchronous
 * capture on the thread pool. Every capture ends in CaptureRect, which copies screen pixels into a
 * GDI bitmap and hands it to BitmapSourceFromHBitmap to become a frozen WPF image. A window
 * capture copies whatever is on screen inside the window's rectangle, so the window is brought to
 * the front first. Failures are logged and returned as null rather than thrown.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using MelbeNor.Persistence;

namespace MelbeNor.Capture;

internal sealed class CaptureEngine
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<CaptureEngine> _logger;

    internal CaptureEngine(ISettingsStore settings, ILogger<CaptureEngine> logger)
    {
        _settings = settings;
        _logger   = logger;
    }

    // ── Public capture methods ──────────────────────────────────────────────

    internal Task<CaptureResult?> CaptureMonitorAsync(MonitorInfo monitor, CancellationToken ct = default)
        => Task.Run(() => CaptureRect(monitor.Bounds, monitor.DeviceName), ct);

    /// <summary>
    /// The token only keeps the work from starting; once CaptureRect or CaptureWindow is running,
    /// it finishes whatever the token says.
    /// </summary>
    internal Task<CaptureResult?> CaptureRegionAsync(Rect regionInScreen, CancellationToken ct = default)
        => Task.Run(() => CaptureRect(regionInScreen, "Region"), ct);

    internal Task<CaptureResult?> CaptureWindowAsync(nint hwnd, string windowTitle, CancellationToken ct = default)
        => Task.Run(() => CaptureWindow(hwnd, windowTitle), ct);

    // ── Core capture ────────────────────────────────────────────────────────

    private CaptureResult? CaptureRect(Rect bounds, string sourceName)
    {
        // Any exception thrown in here is logged and turned into null, so callers need only a null
        // check.
        try
        {
            // The casts truncate toward zero, so fractional bounds lose their fraction: X=10.7 and
            // Width=99.9 capture from x=10 with w=99 pixels.
            int x = (int)bounds.X, y = (int)bounds.Y;
            int w = (int)bounds.Width, h = (int)bounds.Height;
            if (w <= 0 || h <= 0) return null;

            // GetDC with a zero handle gives the device context of the whole screen; the finally
            // below releases it on every path, including the early returns.
            nint screenDc = NativeMethods.GetDC(nint.Zero);
            if (screenDc == nint.Zero) return null;

            try
            {
                nint memDc  = NativeMethods.CreateCompatibleDC(screenDc);
                nint bmp    = NativeMethods.CreateCompatibleBitmap(screenDc, w, h);
                // The new bitmap has to be selected into the memory DC before BitBlt can draw into
                // it; the previous object is kept so it can be put back.
                nint oldBmp = NativeMethods.SelectObject(memDc, bmp);

                NativeMethods.BitBlt(memDc, 0, 0, w, h, screenDc, x, y, NativeMethods.SRCCOPY);
                // Putting the old object back before deleting the memory DC leaves the bitmap
                // unselected, which GetDIBits needs when the conversion step reads it.
                NativeMethods.SelectObject(memDc, oldBmp);
                NativeMethods.DeleteDC(memDc);

                var source = BitmapSourceFromHBitmap(bmp, w, h);
                // The pixels are already in a managed buffer by now, so the GDI bitmap is freed
                // whether or not the conversion succeeded.
                NativeMethods.DeleteObject(bmp);
                if (source is null) return null;

                return new CaptureResult(source, sourceName, w, h);
            }
            finally
            {
                NativeMethods.ReleaseDC(nint.Zero, screenDc);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CaptureRect failed for {Source}", sourceName);
            return null;
        }
    }

    private CaptureResult? CaptureWindow(nint hwnd, string windowTitle)
    {
        try
        {
            // Right and bottom are exclusive, so right minus left is the width; a window with zero
            // or negative size gives null.
            if (!NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT wr)) return null;
            int w = wr.right - wr.left, h = wr.bottom - wr.top;
            if (w <= 0 || h <= 0) return null;
            // The copy takes screen pixels, not the window's own contents, so the window is raised
            // above anything covering it before the rectangle is captured.
            NativeMethods.SetForegroundWindow(hwnd);
            System.Threading.Thread.Sleep(80); // brief settle
            var bounds = new System.Windows.Rect(wr.left, wr.top, w, h);
            return CaptureRect(bounds, windowTitle);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CaptureWindow failed for hwnd {Hwnd}", hwnd);
            return null;
        }
    }

    // ── BitmapSource from HBITMAP ────────────────────────────────────────────

    private static BitmapSource? BitmapSourceFromHBitmap(nint hBitmap, int w, int h)
    {
        // Reads the bitmap as 32 bits per pixel, top-down, into a managed byte array and wraps
        // that in a BitmapSource; any failure gives null.
        try
        {
            var info = new NativeMethods.BITMAPINFOHEADER
            {
                biSize        = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth       = w,
                biHeight      = -h, // negative → top-down
                biPlanes      = 1,
                biBitCount    = 32,
                biCompression = NativeMethods.BI_RGB
            };
            // Four bytes per pixel with no row padding: a 1920×1080 capture has a stride of 7680
            // and a buffer of 8,294,400 bytes.
            int stride = w * 4;
            var pixels = new byte[stride * h];

            nint dc = NativeMethods.GetDC(nint.Zero);
            // All h scan lines are copied, and because the header height is negative the first row
            // in the buffer is the top of the image, the order BitmapSource.Create expects.
            NativeMethods.GetDIBits(dc, hBitmap, 0, (uint)h, pixels, ref info, 0);
            NativeMethods.ReleaseDC(nint.Zero, dc);

            // GDI does not keep the fourth byte of a 32-bit pixel, so it is read as padding (Bgr32):
            // read as alpha it can leave the whole capture transparent.
            var source = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, stride);
            // Freezing lets the UI thread use an image that was built on a thread-pool thread.
            source.Freeze();
            return source;
        }
        catch { return null; }
    }

    // ── Window enumeration ───────────────────────────────────────────────────

    internal static List<WindowEntry> EnumerateWindows()
    {
        // Windows keep the order EnumWindows reports them in. The callback returns true in every
        // case, so enumeration always runs to the end and skipped windows are simply not added.
        var results = new List<WindowEntry>();

        NativeMethods.EnumWindows(delegate(nint hwnd, nint _)
        {
            // Hidden windows, untitled windows and windows smaller than 100 by 60 pixels are left
            // out.
            if (!NativeMethods.IsWindowVisible(hwnd)) return true;
            int titleLen = NativeMethods.GetWindowTextLength(hwnd);
            if (titleLen == 0) return true;

            // One extra character leaves room for the terminating null that GetWindowText writes,
            // so a title of titleLen characters is not cut short.
            var sb = new StringBuilder(titleLen + 1);
            NativeMethods.GetWindowText(hwnd, sb, sb.Capacity);
            string title = sb.ToString();
            if (string.IsNullOrWhiteSpace(title)) return true;

            if (!NativeMethods.GetWindowRect(hwnd, out var r)) return true;
            int w = r.right - r.left, h = r.bottom - r.top;
            if (w < 100 || h < 60) return true;

            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            string appName;
            // The process lookup can throw, for example when the process has already exited; the
            // window is still listed, with the name Unknown.
            try   { appName = Process.GetProcessById((int)pid).ProcessName; }
            catch { appName = "Unknown"; }

            results.Add(new WindowEntry(hwnd, title, appName,
                new System.Windows.Rect(r.left, r.top, w, h)));
            return true;
        }, nint.Zero);

        return results;
    }

    // ── Win32 P/Invoke ───────────────────────────────────────────────────────

    private static class NativeMethods
    {
        /// <summary>
        /// The struct layouts are sequential so their fields line up with the native user32 and
        /// gdi32 definitions these declarations call.
        /// </summary>
        internal const uint SRCCOPY           = 0x00CC0020;
        internal const uint BI_RGB            = 0;

        [DllImport("user32.dll")]  internal static extern nint GetDC(nint hWnd);
        [DllImport("user32.dll")]  internal static extern int  ReleaseDC(nint hWnd, nint hDC);
        [DllImport("gdi32.dll")]   internal static extern nint CreateCompatibleDC(nint hDC);
        [DllImport("gdi32.dll")]   internal static extern nint CreateCompatibleBitmap(nint hDC, int w, int h);
        [DllImport("gdi32.dll")]   internal static extern nint SelectObject(nint hDC, nint hObj);
        [DllImport("gdi32.dll")]   internal static extern bool DeleteObject(nint hObj);
        [DllImport("gdi32.dll")]   internal static extern bool DeleteDC(nint hDC);
        [DllImport("gdi32.dll")]   internal static extern bool BitBlt(
            nint hdcDst, int nXDst, int nYDst, int nW, int nH,
            nint hdcSrc, int nXSrc, int nYSrc, uint dwRop);
        [DllImport("gdi32.dll")]   internal static extern int  GetDIBits(
            nint hdc, nint hBitmap, uint start, uint lines,
            byte[] bits, ref BITMAPINFOHEADER bi, uint usage);

        [DllImport("user32.dll")]  internal static extern bool  GetWindowRect(nint hWnd, out RECT lpRect);
        [DllImport("user32.dll")]  internal static extern bool  IsWindowVisible(nint hWnd);
        [DllImport("user32.dll")]  internal static extern int   GetWindowTextLength(nint hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
                                   internal static extern int   GetWindowText(nint hWnd, StringBuilder text, int count);
        [DllImport("user32.dll")]  internal static extern bool  SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")]  internal static extern bool  EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);
        [DllImport("user32.dll")]  internal static extern uint  GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [StructLayout(LayoutKind.Sequential)]
        internal struct BITMAPINFOHEADER
        {
            public uint  biSize;
            public int   biWidth, biHeight;
            public short biPlanes, biBitCount;
            public uint  biCompression, biSizeImage;
            public int   biXPelsPerMeter, biYPelsPerMeter;
            public uint  biClrUsed, biClrImportant;
        }

        internal delegate bool EnumWindowsProc(nint hwnd, nint lParam);

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT { public int left, top, right, bottom; }
    }
}

/// <summary>
/// One capture: a frozen image, the label passed in (a monitor device name, "Region" or a window
/// title) and the pixel size of the rectangle captured.
/// </summary>
internal sealed record CaptureResult(
    BitmapSource Image,
    string       SourceLabel,
    int          PixelWidth,
    int          PixelHeight);

/// <summary>
/// Bounds is the window's screen rectangle at enumeration time and does not follow the window if it
/// moves later.
/// </summary>
internal sealed record WindowEntry(
    nint  Hwnd,
    string Title,
    string AppName,
    System.Windows.Rect  Bounds);
