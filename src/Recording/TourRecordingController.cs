using System.Text.Json;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

/// <summary>
/// The desktop side of an SOP recording the browser extension starts: while it runs, each click in
/// a desktop application becomes a step (TourRecorderCoordinator) that goes back to the extension
/// through the host's event stream. The extension pauses, stops and cancels it.
/// </summary>
internal sealed class TourRecordingController
{
    private readonly TourRecorderCoordinator _recorder;
    private readonly GuiNmBridge _bridge;
    private readonly ILogger<TourRecordingController> _logger;
    private volatile string? _sessionId;
    private volatile bool _paused;

    public TourRecordingController(TourRecorderCoordinator recorder, GuiNmBridge bridge, ILogger<TourRecordingController> logger)
    {
        _recorder = recorder;
        _bridge = bridge;
        _logger = logger;
    }

    internal bool IsRecording => _sessionId is not null;

    /// <summary>A new session replaces one still running.</summary>
    internal Task HandleStartAsync(string sessionId, string? odooTabUrl)
    {
        _paused = false;
        _sessionId = sessionId;
        _recorder.StartSession(sessionId, odooTabUrl, step => PushStepAsync(sessionId, step));
        _logger.LogInformation("SOP recording {Session} started from the browser", sessionId);
        return Task.CompletedTask;
    }

    /// <summary>Ends the session; the steps already sent stand.</summary>
    internal Task HandleStopAsync()
    {
        _recorder.StopSession();
        _sessionId = null;
        return Task.CompletedTask;
    }

    /// <summary>Ends the session; the extension drops what it was sent.</summary>
    internal Task HandleCancelAsync()
    {
        _recorder.CancelSession();
        _sessionId = null;
        return Task.CompletedTask;
    }

    /// <summary>While paused, clicks make no steps.</summary>
    internal void HandlePauseState(bool paused) => _paused = paused;

    private async Task PushStepAsync(string sessionId, NativeTourStep step)
    {
        // A click of a session that has since ended or been replaced, or of a paused one, is dropped.
        if (_paused || _sessionId != sessionId) return;
        await _bridge.PushTourStepCapturedAsync(sessionId, JsonSerializer.Serialize(step, NmJsonContext.Default.NativeTourStep));
    }
}
