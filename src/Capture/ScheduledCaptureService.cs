using System.Globalization;
using MelbeNor.Core;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Capture;

/// <summary>
/// The tray's background capture: the screen is captured every ScreenshotIntervalSeconds, and
/// while the timer runs and screenshots are on, each capture goes into the pending queue, which
/// SyncEngine uploads. It also starts the input and foreground-app tracking of the activity rows.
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
        _activity.Start();
        _apps.Start();
        _capture.StartPeriodicCapture(QueueAsync);
    }

    public void Stop()
    {
        _capture.StopPeriodicCapture();
        _apps.Stop();
        _activity.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>One capture: into the queue when the timer runs, unpaused, with screenshots on.</summary>
    internal async Task QueueAsync(byte[] jpeg)
    {
        if (!_state.IsTracking || _state.IsPaused || !_settings.ScreenshotsEnabled || _state.SessionId is not { } session) return;
        await _pending.AppendScreenshotAsync(new ScreenshotUploadRequest(
            session.ToString(CultureInfo.InvariantCulture),
            DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            "session",
            Convert.ToBase64String(jpeg)));
    }
}
