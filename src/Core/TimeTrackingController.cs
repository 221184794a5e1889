using System.Globalization;
using MelbeNor.Network;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Core;

/// <summary>
/// Drives <see cref="TrackingState"/> against the server's work sessions: starts and stops them
/// for this app, and follows a session started, paused or stopped elsewhere (the browser, the
/// web client). <see cref="TimerChanged"/> fires whenever the timer changed, by either side.
/// </summary>
internal sealed class TimeTrackingController : IDisposable
{
    /// <summary>How often the server is asked about a session changed elsewhere.</summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(60);

    private readonly IOdooApiClient _api;
    private readonly TrackingState _state;
    private readonly ILogger<TimeTrackingController> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();

    public TimeTrackingController(IOdooApiClient api, TrackingState state, ILogger<TimeTrackingController> logger)
    {
        _api = api;
        _state = state;
        _logger = logger;
    }

    public event Action? TimerChanged;

    /// <summary>Adopts a session already running on the server, then keeps checking it.</summary>
    public void StartServerSync() => _ = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(CheckInterval);
        do await ReconcileAsync();
        while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
    });

    public async Task StartAsync(int? projectId, int? taskId, string projectName, string taskName)
    {
        var runningElsewhere = false;
        await _gate.WaitAsync();
        try
        {
            var started = await _api.StartSessionAsync(projectId, taskId);
            _state.StartTracking(started.SessionId, projectId, taskId, projectName, taskName);
        }
        catch (OdooException ex) when (ex.StatusCode == 409)
        {
            runningElsewhere = true;
        }
        finally
        {
            _gate.Release();
        }
        // A session already runs, started elsewhere: the timer follows that one.
        if (runningElsewhere) await ReconcileAsync();
        else TimerChanged?.Invoke();
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!_state.IsTracking) return;
            try
            {
                await _api.StopSessionAsync(_state.SessionId);
            }
            catch (OdooException ex) when (ex.StatusCode == 404)
            {
                // Already stopped on the server.
            }
            _state.StopTracking();
        }
        finally
        {
            _gate.Release();
        }
        TimerChanged?.Invoke();
    }

    /// <summary>Brings the timer in line with the server's active session, if it differs.</summary>
    public async Task ReconcileAsync()
    {
        if (!_api.IsConfigured) return;
        bool changed;
        await _gate.WaitAsync();
        try
        {
            var session = (await _api.GetActiveSessionAsync()).Session;
            changed = Apply(session);
        }
        catch (Exception ex) when (ex is OdooException or HttpRequestException or TaskCanceledException)
        {
            _logger.LogInformation("Timer check failed: {Message}", ex.Message);
            return;
        }
        finally
        {
            _gate.Release();
        }
        if (changed) TimerChanged?.Invoke();
    }

    private bool Apply(ActiveSession? session)
    {
        if (session is null)
        {
            if (!_state.IsTracking) return false;
            _state.StopTracking();
            return true;
        }

        var pausedAt = Time(session.PauseTime);
        if (_state.IsTracking && _state.SessionId == session.SessionId && _state.PausedAt == pausedAt) return false;
        _state.AdoptSession(session.SessionId, session.ProjectId, session.TaskId, session.ProjectName ?? "", session.TaskName ?? "",
            Time(session.StartTime) ?? DateTimeOffset.UtcNow, pausedAt, TimeSpan.FromSeconds(session.TotalPausedSeconds));
        return true;
    }

    /// <summary>Odoo writes UTC, with or without an offset.</summary>
    private static DateTimeOffset? Time(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    public void Dispose() => _stop.Cancel();
}
