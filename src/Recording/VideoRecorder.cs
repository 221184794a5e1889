/*
 * Records a screen region on a background thread. Start stores the options and launches
 * CaptureLoop, which grabs the region with GDI at the configured rate, can draw a circular camera
 * picture in the lower-right corner, and hands each frame to an MfVideoWriter. Pause and Resume
 * act on a shared FrameTimeline that the loop checks before each capture, so paused time yields no
 * frames. Stop cancels the token and waits for the thread, which closes the writer, sets
 * WrittenPath and deletes its temporary frame folder.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using NAudio.Wave;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

internal sealed class VideoRecorder : IDisposable
{
    private readonly ILogger<VideoRecorder> _logger;
    private Thread? _captureThread;
    private CancellationTokenSource? _cts;
    private FrameTimeline _timeline = new(30);

    internal bool IsRecording { get; private set; }
    internal int FrameCount => _timeline.FrameCount;
    /// <summary>
    /// The frames written so far, in seconds; a pause writes none, so it is already left out.
    /// Returns 0 before the first Start.
    /// </summary>
    internal double TimelineSeconds => _opts is null ? 0.0 : _timeline.Seconds;

    /// <summary>The file the recording was written to, once it has stopped: the MP4, or the GIF
    /// the fallback wrote when ffmpeg could not be started.</summary>
    internal string? WrittenPath { get; private set; }

    /// <summary>Delegate を注入して、最新のカメラフレームを取得する。null なら合成スキップ。</summary>
    internal Func<Bitmap?>? CameraFrameProvider { get; set; }
    /// <summary>
    /// Null until the first Start; TimelineSeconds and CaptureLoop both check for that.
    /// </summary>
    private VideoRecorderOptions? _opts;

    public event Action<double>? MicLevelChanged;
    /// <summary>
    /// Invokes MicLevelChanged on the calling thread; with no subscribers it does nothing.
    /// </summary>
    internal void RaiseMicLevel(double level) => MicLevelChanged?.Invoke(level);

    public VideoRecorder(ILogger<VideoRecorder> logger) => _logger = logger;

    internal void Start(VideoRecorderOptions opts)
    {
        // A Start while recording is ignored, keeping the first options and thread.
        if (IsRecording) return;
        _opts = opts;
        _cts = new CancellationTokenSource();
        // Set before the thread starts, so a Stop issued right after Start still cancels it.
        IsRecording = true;
        _timeline = new FrameTimeline(opts.Fps);
        // Cleared so callers don't see the previous recording's file before this recording's
        // writer has closed.
        WrittenPath = null;
        // A background thread does not keep the process alive if Stop is never called.
        _captureThread = new Thread(() => CaptureLoop(_cts.Token))
        {
            IsBackground = true,
            Name = "VideoRecorder-CaptureLoop"
        };
        _captureThread.Start();
    }

    internal void Stop()
    {
        if (!IsRecording) return;
        // Cleared first, so a repeated Stop returns at once.
        IsRecording = false;
        // The 35 s join is longer than the 30 s MfVideoWriter.Close gives ffmpeg, so an encode
        // that finishes in time completes, and WrittenPath is set, before Stop returns.
        _cts?.Cancel();
        // Thread が CancellationToken を検知して自然終了するまで待つ
        _captureThread?.Join(TimeSpan.FromSeconds(35));
    }

    /// <summary>
    /// Only flags the timeline; the capture loop sees it on its next pass.
    /// </summary>
    internal void Pause() => _timeline.Pause();

    internal void Resume() => _timeline.Resume();

    private void CaptureLoop(CancellationToken ct)
    {
        if (_opts is null) return;

        var frameInterval = TimeSpan.FromSeconds(1.0 / _opts.Fps);

        Directory.CreateDirectory(Path.GetDirectoryName(_opts.OutputPath)!);

        // A per-recording folder, named from the first 8 hex digits of a new GUID, holds fallback
        // frames and is removed in the finally block.
        var framesDir = Path.Combine(Path.GetTempPath(), "SelvaFen_Frames_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(framesDir);

        try
        {
            // Disposal calls Close again after the explicit Close below, which the writer's
            // _closed flag turns into a no-op.
            using var videoWriter = new MfVideoWriter(_opts, framesDir, _logger);
            videoWriter.Open();

            while (!ct.IsCancellationRequested)
            {
                var frameStart = DateTimeOffset.UtcNow;
                // While paused the loop sleeps one interval without capturing or advancing the
                // timeline, so paused time adds no frames.
                if (_timeline.IsPaused) { Thread.Sleep(frameInterval); continue; }
                var pixels = CaptureFrame(_opts);
                // A failed capture returns null; that pass writes nothing and does not advance the
                // timeline.
                if (pixels is not null)
                {
                    // カメラ合成 — 右下に円形カメラを重ねる。
                    if (CameraFrameProvider is not null)
                    {
                        try
                        {
                            // The camera bitmap is disposed after drawing, so the provider must
                            // hand out a bitmap the loop may own.
                            using var cam = CameraFrameProvider.Invoke();
                            if (cam is not null)
                            {
                                int captureW = (int)_opts.Region.Width;
                                int captureH = (int)_opts.Region.Height;
                                CompositeCamera(pixels, captureW, captureH, cam);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A camera error drops only the overlay; the screen frame is still
                            // written.
                            _logger.LogDebug(ex, "camera composite skipped");
                        }
                    }

                    // Timestamps are in 100 ns ticks: frame index times the tick length of one
                    // frame. At 30 fps frame 90 is 30,000,000 ticks, paused or not.
                    videoWriter.WriteFrame(pixels, FrameCount, _timeline.NextFrameTicks);
                    // Advance follows the write, so the index passed is the count before this
                    // frame and the first frame is written as index 0.
                    _timeline.Advance();
                }

                var elapsed = DateTimeOffset.UtcNow - frameStart;
                // Subtracts the work time from the interval: at 30 fps a pass that takes 20 ms
                // sleeps about 13.3 ms, and a pass slower than the interval does not sleep.
                var sleep = frameInterval - elapsed;
                if (sleep > TimeSpan.Zero)
                    Thread.Sleep(sleep);
            }

            videoWriter.Close();
            // Reached only when the loop exits normally; if anything above throws, WrittenPath
            // stays null.
            WrittenPath = videoWriter.WrittenPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VideoRecorder capture loop error");
        }
        finally
        {
            // Runs after Close, so the GIF fallback has already read the raw frames.
            try { Directory.Delete(framesDir, true); } catch { /* ignore */ }
        }
    }

    // ---- Native frame capture using GDI via P/Invoke into user32/gdi32 ----

    private static byte[]? CaptureFrame(VideoRecorderOptions opts)
    {
        // Any exception yields null, which the loop treats as a skipped frame.
        try
        {
            // Capture using GDI screen grab
            // Uses P/Invoke: GetDC, BitBlt
            var src = NativeMethods.GetDC(IntPtr.Zero);
            if (src == IntPtr.Zero) return null;
            try
            {
                int rx = (int)opts.Region.X;
                int ry = (int)opts.Region.Y;
                int w = (int)opts.Region.Width;
                int h = (int)opts.Region.Height;

                if (w <= 0 || h <= 0) return null;

                var memDC = NativeMethods.CreateCompatibleDC(src);
                var hBmp  = NativeMethods.CreateCompatibleBitmap(src, w, h);
                var old   = NativeMethods.SelectObject(memDC, hBmp);

                NativeMethods.BitBlt(memDC, 0, 0, w, h, src, rx, ry, 0x40CC0020); // SRCCOPY | CAPTUREBLT: layered windows, the overlays among them

                // Selecting the old object back detaches the bitmap from the memory DC, which
                // GetDIBits needs before it can read the bitmap.
                NativeMethods.SelectObject(memDC, old);
                NativeMethods.DeleteDC(memDC);

                // Get pixel data
                var info = new NativeMethods.BITMAPINFOHEADER
                {
                    biSize = 40,
                    biWidth = w,
                    biHeight = -h,  // top-down
                    biPlanes = 1,
                    biBitCount = 24,
                    biCompression = 0
                };
                // The same 4-byte-aligned stride the writer and CompositeCamera use; for a width
                // of 1 it is 4 bytes per row.
                int stride = (w * 3 + 3) & ~3;
                var pixels = new byte[stride * h];
                NativeMethods.GetDIBits(src, hBmp, 0, (uint)h, pixels, ref info, 0);

                NativeMethods.DeleteObject(hBmp);
                return pixels;
            }
            finally { NativeMethods.ReleaseDC(IntPtr.Zero, src); }
        }
        catch { return null; }
    }

    /// <summary>
    /// 簡易 PiP カメラ合成。
    /// 取得済みカメラ画像を右下角に円形クリップで重ねる。
    /// pixels は top-down GDI RGB24 形式 (stride = ((w*3+3)/4)*4)。
    /// </summary>
    private static void CompositeCamera(byte[] pixels, int w, int h, Bitmap cam)
    {
        if (w <= 0 || h <= 0) return;
        int stride = (w * 3 + 3) & ~3;
        int needed = stride * h;
        // A buffer shorter than the full padded frame would let the Bitmap below reach past the
        // array, so the overlay is skipped.
        if (pixels.Length < needed) return;

        // Pinning keeps the array at a fixed address while the Bitmap below draws straight into
        // it, so the overlay lands in pixels without a copy back.
        var parentHandle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var parent = new Bitmap(w, h, stride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, parentHandle.AddrOfPinnedObject());
            using var g = Graphics.FromImage(parent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // For 1920x1080 the circle is 237 px wide with a 32 px margin, so rect starts at
            // (1651, 811).
            int size = (int)(Math.Min(w, h) * 0.22);
            int margin = (int)(Math.Min(w, h) * 0.03);
            // Regions whose shorter side is under 73 px give a circle below 16 px and get no
            // overlay.
            if (size < 16) return;
            var rect = new System.Drawing.Rectangle(w - size - margin, h - size - margin, size, size);

            int srcSize = Math.Min(cam.Width, cam.Height);
            // Takes the centred square of the camera image: a 640x480 frame gives a 480x480 source
            // starting at (80, 0).
            var srcRect = new System.Drawing.Rectangle((cam.Width - srcSize) / 2, (cam.Height - srcSize) / 2, srcSize, srcSize);

            using var circlePath = new System.Drawing.Drawing2D.GraphicsPath();
            circlePath.AddEllipse(rect);
            var oldClip = g.Clip;
            g.SetClip(circlePath);
            g.DrawImage(cam, rect, srcRect, GraphicsUnit.Pixel);
            // The clip is restored before the outline, so the 2 px white ring is drawn over the
            // circle's edge without being cut off.
            g.Clip = oldClip;

            using var pen = new System.Drawing.Pen(System.Drawing.Color.White, 2f);
            g.DrawEllipse(pen, rect);
        }
        finally
        {
            // The using declarations end with the try block, so the Bitmap is disposed before the
            // array is unpinned.
            parentHandle.Free();
        }
    }

    public void Dispose()
    {
        // Stop waits for the capture thread before the token source it uses is disposed.
        Stop();
        _cts?.Dispose();
    }

    // ---- Minimal P/Invoke for screen capture on Windows ----

    private static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern IntPtr GetDC(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")] internal static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern IntPtr CreateCompatibleDC(IntPtr h);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern IntPtr CreateCompatibleBitmap(IntPtr h, int w, int ht);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern IntPtr SelectObject(IntPtr hdc, IntPtr hobj);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern bool DeleteObject(IntPtr h);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern bool DeleteDC(IntPtr h);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern bool BitBlt(IntPtr dst, int x, int y, int w, int ht, IntPtr src, int sx, int sy, uint rop);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]  internal static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);

        /// <summary>
        /// Field order and types match the Win32 BITMAPINFOHEADER layout, whose 40-byte size is the
        /// value CaptureFrame puts in biSize.
        /// </summary>
        internal struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth, biHeight;
            public short biPlanes, biBitCount;
            public uint biCompression, biSizeImage, biXPels, biYPels, biClrUsed, biClrImportant;
        }
    }
}
