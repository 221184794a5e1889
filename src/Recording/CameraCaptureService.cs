using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace MelbeNor.Recording;

/// <summary>One available camera.</summary>
internal readonly record struct MediaDevice(string Id, string Name);

/// <summary>
/// Camera preview/capture backend. Wraps the Windows MediaCapture runtime
/// (WinRT) so any camera exposed by Windows can be previewed and grabbed as
/// a CPU frame.
///
/// Lifecycle: Start() → live frames (OnFrameArrived caches the latest BGRA
/// frame) → Stop() releases the device and drops the cached frame. Switching
/// cameras keeps the last frame until the new device delivers one.
/// </summary>
internal sealed class CameraCaptureService : IDisposable
{
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private byte[]? _latest;
    private int _w, _h;

    internal bool IsRunning { get; private set; }
    internal string? CurrentDeviceId { get; private set; }
    public CameraCaptureService(ILogger logger) { _logger = logger; }

    /// <summary>Start capture against the given device (null = default camera).</summary>
    internal async Task<bool> StartAsync(string? deviceId = null)
    {
        // Calls from StartAsync and SwitchDeviceAsync are serialized by this one-slot gate, so a
        // start can never interleave with a device switch.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await StartCoreAsync(deviceId).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Switch to a different camera without losing the window state.</summary>
    internal async Task<bool> SwitchDeviceAsync(string deviceId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A null or empty id stands for the default camera, which is stored as "" in
            // CurrentDeviceId, so the default device also counts as a match. Asking for the device
            // already running is a no-op.
            if (IsRunning && (deviceId ?? "") == CurrentDeviceId)
                return true;
            // Keeping the cached frame means snapshots taken during the switch still return the
            // old camera's image.
            await StopCoreAsync(preserveLastFrame: true).ConfigureAwait(false);
            return await StartCoreAsync(deviceId).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<bool> StartCoreAsync(string? deviceId)
    {
        // A running capture is never restarted here. To change device, it has to be stopped first.
        if (IsRunning) return true;
        try
        {
            // CPU memory preference makes frames arrive as SoftwareBitmaps in system memory, which
            // CopyToBuffer can read.
            var settings = new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            };
            if (!string.IsNullOrEmpty(deviceId))
                settings.VideoDeviceId = deviceId;

            _capture = new MediaCapture();
            await _capture.InitializeAsync(settings);

            // Prefer a color video source; fall back to any.
            var source = _capture.FrameSources.Values
                .FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                ?? _capture.FrameSources.Values.FirstOrDefault();
            if (source is null)
            {
                // Releases the MediaCapture that was already initialized, so a failed start leaves
                // no device open.
                Teardown(false);
                return false;
            }

            _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            _reader.FrameArrived += OnFrameArrived;
            var status = await _reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                Teardown(false);
                return false;
            }

            // Stored as "" for the default camera so that SwitchDeviceAsync can compare against
            // it.
            CurrentDeviceId = deviceId ?? "";
            IsRunning = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Camera capture unavailable");
            Teardown(false);
            return false;
        }
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            // This runs on a capture thread. TryAcquireLatestFrame can return null, or a frame
            // with no SoftwareBitmap, and such frames are dropped.
            using var reference = sender.TryAcquireLatestFrame();
            var sb = reference?.VideoMediaFrame?.SoftwareBitmap;
            if (sb is null) return;
            var bitmap = sb.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? sb
                : SoftwareBitmap.Convert(sb, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            int w = bitmap.PixelWidth, h = bitmap.PixelHeight;
            var buf = new byte[w * h * 4];
            // Only the converted copy is disposed here. The original bitmap belongs to the frame
            // reference. Example buffer size: 1280×720×4 = 3,686,400 bytes.
            bitmap.CopyToBuffer(buf.AsBuffer());            if (!ReferenceEquals(bitmap, sb)) bitmap.Dispose();

            // The buffer and its dimensions are published together, so a reader never pairs one
            // frame's size with another frame's bytes.
            lock (_lock)
            {
                _latest = buf;
                _w = w;
                _h = h;
            }
        }
        catch (Exception ex)
        {
            // A bad frame is logged and skipped, and later frames still arrive.
            _logger.LogDebug(ex, "camera frame decode skipped");
        }
    }

    /// <summary>Latest camera frame as BGRA pixel bytes, or null if none yet.</summary>
    internal (byte[] pixels, int width, int height)? SnapshotBgra()
    {
        lock (_lock)
        {
            if (_latest == null) return null;
            // The caller gets a copy and can change it without touching the cache.
            return ((byte[])_latest.Clone(), _w, _h);
        }
    }

    /// <summary>Latest camera frame as a 32bpp GDI+ bitmap (owned by caller).</summary>
    internal System.Drawing.Bitmap? SnapshotGdiBitmap()
    {
        byte[] bytes;
        int w, h;
        lock (_lock)
        {
            if (_latest == null) return null;
            // No clone is made here. Each frame gets a fresh array and _latest is only ever
            // reassigned, so this reference stays unchanged after the lock is released.
            bytes = _latest;
            w = _w;
            h = _h;
        }
        // Windows Media Capture BGRA8 frames are top-down, matching GDI's
        // 32bpp layout, so a straight Copy reconstructs the bitmap. The fourth
        // byte is read as padding (Format32bppRgb): some cameras leave it at 0,
        // which as alpha would composite an invisible camera.
        var bmp = new System.Drawing.Bitmap(w, h,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            // For 32bpp the stride equals w×4, so both sizes match. Example: 640×480 gives
            // 1,228,800 bytes. Math.Min keeps the copy within the source array.
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0,
                Math.Min(bytes.Length, data.Stride * h));
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return bmp;
    }

    /// <summary>Stop capture and release the device.</summary>
    internal void Stop() => Teardown(false);

    private async Task StopCoreAsync(bool preserveLastFrame)
    {
        IsRunning = false;
        try
        {
            if (_reader != null)
            {
                // Unsubscribing first stops new frames from landing while the reader shuts down.
                _reader.FrameArrived -= OnFrameArrived;
                await _reader.StopAsync();
            }
        }
        catch { /* best effort */ }
        Teardown(preserveLastFrame);
    }

    private void Teardown(bool preserveLastFrame)
    {
        IsRunning = false;
        try
        {
            if (_reader != null)
            {
                _reader.FrameArrived -= OnFrameArrived;
                _ = _reader.StopAsync();
            }
        }
        catch { }
        // Each release has its own try, so one failure doesn't skip the rest. The nulled fields
        // let the next start build a fresh capture.
        try { _reader?.Dispose(); } catch { }
        try { _capture?.Dispose(); } catch { }
        _reader = null;
        _capture = null;
        CurrentDeviceId = null;
        if (!preserveLastFrame)
            lock (_lock) { _latest = null; }
    }

    public void Dispose()
    {
        // The device is released before the gate is disposed.
        Stop();
        _gate.Dispose();
    }
}
