using System.Globalization;
using MelbeNor.Core;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Capture;

/// <summary>
/// The tray's background capture: while the timer runs and screenshots are on, the screen is
/// captured every ScreenshotIntervalSeconds into the pending queue, which SyncEngine uploads. It
/// also starts the input and foreground-app tracking that fill the activity rows.
/// </summary>
internal sealed class ScheduledCaptureService : IDisposable
{
    private readonly IScreenCaptureManager _capture;
    private readonly IPendingDataStore _pending;
    private readonly TrackingState _state;
    private readonly ISettingsStore _settings;
    private readonly IActivityMonitor _activity;
    private readonly IForegroundAppTracker _apps;
    private readonly ILogger<ScheduledCaptureService> _logger;
    private CancellationTokenSource? _run;

    public ScheduledCaptureService(IScreenCaptureManager capture, IPendingDataStore pending, TrackingState state, ISettingsStore settings,
        IActivityMonitor activity, IForegroundAppTracker apps, ILogger<ScheduledCaptureService> logger)
    {
        _capture = capture;
        _pending = pending;
        _state = state;
        _settings = settings;
        _activity = activity;
        _apps = apps;
        _logger = logger;
    }

    public void Start()
    {
        if (_run is not null) return;
        var run = _run = new CancellationTokenSource();
        _activity.Start();
        _apps.Start();
        _ = Task.Run(async () =>
        {
            while (!run.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, _settings.ScreenshotIntervalSeconds)), run.Token);
                    await CaptureOnceAsync(run.Token);
                }
                catch (OperationCanceledException) when (run.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Scheduled capture failed");
                }
            }
        });
    }

    public void Stop()
    {
        _run?.Cancel();
        _run = null;
        _apps.Stop();
        _activity.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>One tick: a screenshot into the queue when the timer runs, unpaused, with screenshots on.</summary>
    internal async Task CaptureOnceAsync(CancellationToken ct)
    {
        if (!_state.IsTracking || _state.IsPaused || !_settings.ScreenshotsEnabled || _state.SessionId is not { } session) return;
        if (await _capture.CaptureJpegAsync(_settings.ScreenshotQuality, ct) is not { } jpeg) return;
        await _pending.AppendScreenshotAsync(new ScreenshotUploadRequest(
            session.ToString(CultureInfo.InvariantCulture),
            DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            "session",
            Convert.ToBase64String(jpeg)));
    }
}
