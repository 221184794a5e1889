/*
 * Records a screen region as an animated GIF. Start launches a background thread that grabs the
 * region with GDI at the configured rate into a list of frozen WPF bitmaps. StopAndSaveAsync
 * cancels that thread, waits briefly for it, then encodes on the thread pool with
 * GifBitmapEncoder, downscaling wide frames. SaveWithFrameDelay then patches per-frame delays into
 * the encoded bytes. The frame list is shared by the capture thread and the encoder, which both
 * lock on the list itself.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

internal sealed record GifRecorderOptions(
    string OutputPath,
    System.Windows.Rect Region,
    int Fps = 15,
    int MaxWidth = 800);

internal sealed class GifRecorder : IDisposable
{
    private readonly ILogger<GifRecorder> _logger;
    private readonly List<System.Windows.Media.Imaging.BitmapSource> _frames = new();
    private Thread? _captureThread;
    private CancellationTokenSource? _cts;
    private GifRecorderOptions? _opts;

    internal bool IsRecording { get; private set; }
    internal int FrameCount => _frames.Count;

    public GifRecorder(ILogger<GifRecorder> logger) { _logger = logger; }

    internal void Start(GifRecorderOptions opts)
    {
        // A second Start during a recording is ignored, so the running options and frames stay
        // untouched.
        if (IsRecording) return;
        _opts = opts;
        _cts = new CancellationTokenSource();
        _frames.Clear();
        IsRecording = true;

        // Frames are grabbed off the UI thread with GDI screen grabs, which
        // don't touch the WPF visual tree.
        _captureThread = new Thread(() => CaptureLoop(_cts.Token))
        {
            IsBackground = true,
            Name = "GifRecorder-CaptureLoop",
        };
        _captureThread.Start();
    }

    internal async Task<string?> StopAndSaveAsync()
    {
        if (!IsRecording) return null;
        IsRecording = false;
        _cts?.Cancel();
        // The join is bounded at 3 seconds. A capture still in progress after that is kept from
        // interleaving with encoding by the list lock.
        _captureThread?.Join(TimeSpan.FromSeconds(3));
        // Returns null when nothing was captured, so no empty GIF file is created.
        if (_frames.Count == 0 || _opts is null) return null;
        return await Task.Run(() => EncodeGif(_opts));
    }

    private void CaptureLoop(CancellationToken ct)
    {
        if (_opts is null) return;
        // Fps 15 gives 1/15 s, about 66.7 ms. An Fps of 0 or below is treated as 1, giving 1 s.
        var interval = TimeSpan.FromSeconds(1d / Math.Max(1, _opts.Fps));
        // Capture stops at 500 frames, about 33 seconds at 15 fps, but IsRecording stays true
        // until StopAndSaveAsync.
        while (!ct.IsCancellationRequested && _frames.Count < 500)
        {
            var t = DateTimeOffset.UtcNow;
            // Bitmaps are created off the UI thread and must be
            // Freeze()d to be usable across threads. List mutation stays
            // serialized so Add doesn't race EncodeGif's enumeration.
            var bmp = CaptureFrame(_opts.Region);
            if (bmp != null)
                lock (_frames) { _frames.Add(bmp); }

            var elapsed = DateTimeOffset.UtcNow - t;
            // Only the remainder of the interval is slept. A grab slower than the interval starts
            // the next one at once, so the real rate drops below Fps.
            var wait = interval - elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource? CaptureFrame(System.Windows.Rect region)
    {
        try
        {
            // The casts truncate fractional coordinates.
            int x = (int)region.X, y = (int)region.Y;
            int w = (int)region.Width, h = (int)region.Height;
            // An empty or negative region yields no frame, and the loop keeps waiting and
            // retrying.
            if (w <= 0 || h <= 0) return null;

            // Use GDI screen capture
            var hdc = NativeMethods.GetDC(IntPtr.Zero);
            if (hdc == IntPtr.Zero) return null;
            try
            {
                var memDC = NativeMethods.CreateCompatibleDC(hdc);
                var hBmp = NativeMethods.CreateCompatibleBitmap(hdc, w, h);
                var old = NativeMethods.SelectObject(memDC, hBmp);
                NativeMethods.BitBlt(memDC, 0, 0, w, h, hdc, x, y, 0x40CC0020); // SRCCOPY | CAPTUREBLT: layered windows, the overlays among them
                // The bitmap is deselected before GetDIBits, which requires that it not be
                // selected into a device context.
                NativeMethods.SelectObject(memDC, old);
                NativeMethods.DeleteDC(memDC);

                // biSize 40 is the header size. The negative height asks for a top-down DIB so
                // rows match BitmapSource.Create's order, and compression 0 means uncompressed
                // RGB.
                var bi = new NativeMethods.BITMAPINFOHEADER
                {
                    biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1,
                    biBitCount = 32, biCompression = 0,
                };
                // 32 bpp rows need no padding, so the stride is w * 4.
                var pixels = new byte[w * h * 4];
                NativeMethods.GetDIBits(hdc, hBmp, 0, (uint)h, pixels, ref bi, 0);
                NativeMethods.DeleteObject(hBmp);

                // GDI leaves the fourth byte unset, so it is padding (Bgr32), not alpha.
                var frame = System.Windows.Media.Imaging.BitmapSource.Create(
                    w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, w * 4);
                frame.Freeze();
                return frame;
            }
            finally { NativeMethods.ReleaseDC(IntPtr.Zero, hdc); }
        }
        catch { return null; }
    }

    private string EncodeGif(GifRecorderOptions opts)
    {
        // FileMode.Create overwrites any existing file at the path.
        Directory.CreateDirectory(Path.GetDirectoryName(opts.OutputPath)!);
        using var fs = new FileStream(opts.OutputPath, FileMode.Create);

        var encoder = new System.Windows.Media.Imaging.GifBitmapEncoder();
        lock (_frames)
        foreach (var f in _frames)
        {
            // Scale down for GIF size
            System.Windows.Media.Imaging.BitmapSource scaled = opts.MaxWidth > 0 && f.PixelWidth > opts.MaxWidth
                ? new System.Windows.Media.Imaging.TransformedBitmap(f, new System.Windows.Media.ScaleTransform((double)opts.MaxWidth / f.PixelWidth, (double)opts.MaxWidth / f.PixelWidth))
                : f;
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
        }

        fs.Write(SaveWithFrameDelay(encoder, opts.Fps));
        return opts.OutputPath;
    }

    /// <summary>
    /// GifBitmapEncoder writes no frame metadata, so the delay of each frame's Graphic Control
    /// Extension (in hundredths of a second) is set in the encoded bytes, adding the extension
    /// before an image that has none. An Fps below 1 is treated as 1.
    /// </summary>
    internal static byte[] SaveWithFrameDelay(System.Windows.Media.Imaging.GifBitmapEncoder encoder, int fps)
    {
        using var encoded = new MemoryStream();
        encoder.Save(encoded);
        var gif = encoded.ToArray();
        // The delay is in hundredths of a second: fps 15 gives 6.67, rounded to 7; fps 30 gives 3;
        // fps 1 gives 100.
        var delay = (int)Math.Round(100d / Math.Max(1, fps));
        using var output = new MemoryStream(gif.Length + 1024);
        // Header and logical screen descriptor (13 bytes), then the global colour table if its
        // flag is set.
        int pos = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        output.Write(gif, 0, pos);
        bool hasControl = false;
        // Blocks are walked until the 0x3B trailer.
        while (pos < gif.Length && gif[pos] != 0x3B)
        {
            int start = pos;
            if (gif[pos] == 0x21)
            {
                // Extension: introducer and label, then data sub-blocks.
                if (gif[pos + 1] == 0xF9)
                {
                    hasControl = true;
                    // The control extension holds introducer, label, size 4, packed byte, then the
                    // delay as little-endian bytes 4 and 5. Patching the source before copying
                    // carries the new delay into the output.
                    gif[pos + 4] = (byte)delay;
                    gif[pos + 5] = (byte)(delay >> 8);
                }
                // Skips introducer and label, leaving the data sub-blocks to the shared loop
                // below.
                pos += 2;
            }
            else
            {
                // Image descriptor (10 bytes), local colour table, LZW code size, then data sub-blocks.
                if (!hasControl) output.Write([0x21, 0xF9, 4, 0, (byte)delay, (byte)(delay >> 8), 0, 0]);
                // Resetting the flag makes each image need its own preceding control extension.
                hasControl = false;
                // 11 covers the 10-byte descriptor plus the LZW code-size byte. Descriptor byte 9
                // sizes the local table by the same rule as the global one.
                pos += 11 + ((gif[pos + 9] & 0x80) != 0 ? 3 << ((gif[pos + 9] & 7) + 1) : 0);
            }
            while (gif[pos] != 0) pos += gif[pos] + 1;
            pos++;
            output.Write(gif, start, pos - start);
        }
        // The trailer is written even if the walk ended at the end of the array.
        output.WriteByte(0x3B);
        return output.ToArray();
    }

    public void Dispose()
    {
        // Dispose only stops capture and encodes nothing.
        _cts?.Cancel();
        _captureThread?.Join(TimeSpan.FromSeconds(1));
        _cts?.Dispose();
    }

    // ── Native ────────────────────────────────────────────────────────────
    private static class NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the struct matching the 40-byte Win32 header that GetDIBits
        /// reads and fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BITMAPINFOHEADER
        {
            public uint biSize; public int biWidth; public int biHeight;
            public short biPlanes; public short biBitCount; public uint biCompression;
            public uint biSizeImage; public uint biXPels; public uint biYPels;
            public uint biClrUsed; public uint biClrImportant;
        }
        [DllImport("user32.dll")] internal static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] internal static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] internal static extern IntPtr CreateCompatibleDC(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern IntPtr CreateCompatibleBitmap(IntPtr h, int w, int ht);
        [DllImport("gdi32.dll")] internal static extern IntPtr SelectObject(IntPtr hdc, IntPtr hobj);
        [DllImport("gdi32.dll")] internal static extern bool DeleteObject(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern bool DeleteDC(IntPtr h);
        [DllImport("gdi32.dll")] internal static extern bool BitBlt(IntPtr dst, int x, int y, int w, int ht, IntPtr src, int sx, int sy, uint rop);
        [DllImport("gdi32.dll")] internal static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    }
}
