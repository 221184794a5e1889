namespace MelbeNor.Capture;

/// <summary>
/// Periodic capture hands JPEG bytes to an async callback until StopPeriodicCapture.
/// </summary>
internal interface IScreenCaptureManager
{
    /// <summary>Captures the primary screen and returns JPEG bytes.</summary>
    Task<byte[]?> CaptureJpegAsync(int quality, CancellationToken ct = default);

    /// <summary>Captures the primary screen and returns PNG bytes.</summary>
    Task<byte[]> CapturePngAsync(CancellationToken ct = default);

    /// <summary>Starts periodic capture, calling back with JPEG bytes on each interval.</summary>
    void StartPeriodicCapture(Func<byte[], Task> onCapture);

    /// <summary>Stops periodic capture.</summary>
    void StopPeriodicCapture();
}
