using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Capture;

/// <summary>
/// Captures the primary screen with GDI (Graphics.CopyFromScreen), as JPEG at a quality or as PNG,
/// once or every ScreenshotIntervalSeconds.
/// </summary>
internal sealed class ScreenCaptureManager : IScreenCaptureManager, IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<ScreenCaptureManager> _logger;
    private CancellationTokenSource? _periodic;

    public ScreenCaptureManager(ISettingsStore settings, ILogger<ScreenCaptureManager> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>The screen as JPEG; null when it cannot be captured (no desktop, a locked session).</summary>
    public Task<byte[]?> CaptureJpegAsync(int quality, CancellationToken ct = default) => Task.Run(() =>
    {
        try
        {
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, Math.Clamp(quality, 1, 100));
            return Capture(ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), parameters);
        }
        catch (Exception ex) when (ex is ExternalException or PlatformNotSupportedException or TypeInitializationException or DllNotFoundException)
        {
            _logger.LogWarning(ex, "Screen capture failed");
            return null;
        }
    }, ct);

    public Task<byte[]> CapturePngAsync(CancellationToken ct = default) =>
        Task.Run(() => Capture(ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Png.Guid), null) ?? [], ct);

    public void StartPeriodicCapture(Func<byte[], Task> onCapture)
    {
        StopPeriodicCapture();
        var run = _periodic = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!run.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, _settings.ScreenshotIntervalSeconds)), run.Token);
                    if (await CaptureJpegAsync(_settings.ScreenshotQuality, run.Token) is { } jpeg) await onCapture(jpeg);
                }
                catch (OperationCanceledException) when (run.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Periodic capture failed");
                }
            }
        });
    }

    public void StopPeriodicCapture()
    {
        _periodic?.Cancel();
        _periodic = null;
    }

    public void Dispose() => StopPeriodicCapture();

    /// <summary>Copies the primary screen into a bitmap and encodes it; null when there is no screen.</summary>
    private static byte[]? Capture(ImageCodecInfo codec, EncoderParameters? parameters)
    {
        var width = GetSystemMetrics(0);
        var height = GetSystemMetrics(1);
        if (width <= 0 || height <= 0) return null;
        using var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(0, 0, 0, 0, new Size(width, height));
        using var stream = new MemoryStream();
        bmp.Save(stream, codec, parameters);
        return stream.ToArray();
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
