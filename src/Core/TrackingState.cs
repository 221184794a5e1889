/*
 * Holds observable state for one tracking session, plus values for connection and activity
 * display, and raises change notifications through source-generated properties. Start, adopt,
 * pause, resume and stop move the session between states. ElapsedTime is computed from StartTime,
 * PausedAt and a private pause total rather than counted. Because it is computed, observers see it
 * change only when RaiseElapsedChanged or a start, adopt or stop call raises its notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelbeNor.Network;

namespace MelbeNor.Core;

internal sealed partial class TrackingState : ObservableObject
{
    [ObservableProperty] private bool _isTracking;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private int? _sessionId;
    [ObservableProperty] private int? _projectId;
    [ObservableProperty] private int? _taskId;
    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty] private string _taskName = string.Empty;
    [ObservableProperty] private DateTimeOffset? _startTime;
    [ObservableProperty] private DateTimeOffset? _pausedAt;
    /// <summary>
    /// Time spent paused, excluded from ElapsedTime.
    /// </summary>
    private TimeSpan _accumulatedPause = TimeSpan.Zero;

    public TimeSpan ElapsedTime
    {
        get
        {
            if (!IsTracking || StartTime == null) return TimeSpan.Zero;
            var end = IsPaused ? (PausedAt ?? DateTimeOffset.UtcNow) : DateTimeOffset.UtcNow;
            // A session started 10:00 that was paused 10:20–10:25 and is running at 10:40 gives 40
            // − 5 = 35 minutes. While paused, the end is frozen at PausedAt, so the value stops
            // growing.
            return end - StartTime.Value - _accumulatedPause;
        }
    }

    [ObservableProperty] private List<Project> _projects = new();
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _connectedUserName = string.Empty;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _currentAppName;
    [ObservableProperty] private string? _currentBrowserUrl;
    [ObservableProperty] private int _activityLevel;

    /// <summary>
    /// Formats the elapsed time: mm:ss under an hour, hh:mm:ss at or above.
    /// </summary>
    public string ElapsedFormatted
    {
        get
        {
            var elapsed = ElapsedTime;
            // Minutes and Seconds are components, not totals. So 59m59s shows "59:59", 1h5m3s
            // shows "01:05:03", and the int cast lets 25 hours show "25:…" instead of wrapping.
            return elapsed.TotalHours < 1
                ? $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
                : $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }
    }

    internal void StartTracking(int sessionId, int? projectId, int? taskId, string projectName, string taskName)
    {
        SessionId = sessionId;
        ProjectId = projectId;
        TaskId = taskId;
        ProjectName = projectName;
        TaskName = taskName;
        StartTime = DateTimeOffset.UtcNow;
        PausedAt = null;
        // Clearing the pause total keeps a previous session's pauses from being subtracted from
        // this one.
        _accumulatedPause = TimeSpan.Zero;
        IsPaused = false;
        IsTracking = true;
        // ElapsedTime and ElapsedFormatted have no backing fields, so they never notify by
        // themselves.
        OnPropertyChanged(nameof(ElapsedTime));
        OnPropertyChanged(nameof(ElapsedFormatted));
    }

    /// <summary>
    /// Adopts an existing in-flight session — keeps its original StartTime, pause state and accumulated pause
    /// for elapsed math, and marks tracking active without starting a new session.
    /// </summary>
    internal void AdoptSession(int sessionId, int? projectId, int? taskId, string projectName, string taskName, DateTimeOffset startTime, DateTimeOffset? pausedAt, TimeSpan accumulatedPause)
    {
        SessionId = sessionId;
        ProjectId = projectId;
        TaskId = taskId;
        ProjectName = projectName;
        TaskName = taskName;
        StartTime = startTime;
        PausedAt = pausedAt;
        _accumulatedPause = accumulatedPause;
        // Paused state is taken from whether a pause start was supplied, so pausedAt and IsPaused
        // agree.
        IsPaused = pausedAt != null;
        IsTracking = true;
        OnPropertyChanged(nameof(ElapsedTime));
        OnPropertyChanged(nameof(ElapsedFormatted));
    }

    internal void Pause()
    {
        // Without this guard, a second Pause would move PausedAt later and drop the time already
        // spent paused.
        if (!IsTracking || IsPaused) return;
        PausedAt = DateTimeOffset.UtcNow;
        IsPaused = true;
    }

    internal void Resume()
    {
        if (!IsPaused || PausedAt == null) return;
        // Paused 10:20 and resumed 10:25 adds 5 minutes, which ElapsedTime then subtracts.
        _accumulatedPause += DateTimeOffset.UtcNow - PausedAt.Value;
        PausedAt = null;
        IsPaused = false;
    }

    internal void StopTracking()
    {
        IsTracking = false;
        IsPaused = false;
        SessionId = null;
        StartTime = null;
        PausedAt = null;
        _accumulatedPause = TimeSpan.Zero;
        OnPropertyChanged(nameof(ElapsedTime));
        OnPropertyChanged(nameof(ElapsedFormatted));
    }

    /// <summary>
    /// Raises PropertyChanged for the computed ElapsedTime and ElapsedFormatted properties, so observers
    /// showing the running time can refresh.
    /// </summary>
    internal void RaiseElapsedChanged()
    {
        OnPropertyChanged(nameof(ElapsedTime));
        OnPropertyChanged(nameof(ElapsedFormatted));
    }
}
