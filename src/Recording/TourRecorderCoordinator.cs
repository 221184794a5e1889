using System.Runtime.InteropServices;
using MelbeNor.Capture;
using MelbeNor.Core;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Recording;

/// <summary>
/// Records a tour on the desktop: while a session runs, each left click becomes a step, with a
/// screenshot of the screen at that moment and the app in front, handed to the session's callback.
/// </summary>
internal sealed class TourRecorderCoordinator
{
    private const int VkLeftButton = 0x01;

    private readonly IScreenCaptureManager _capture;
    private readonly IForegroundAppTracker _apps;
    private readonly ILogger<TourRecorderCoordinator> _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _session;
    private string? _browserUrl;

    public TourRecorderCoordinator(IScreenCaptureManager capture, IForegroundAppTracker apps, ILogger<TourRecorderCoordinator> logger)
    {
        _capture = capture;
        _apps = apps;
        _logger = logger;
    }

    public void StartSession(string sessionId, string? odooTabUrl, Func<NativeTourStep, Task> onStep)
    {
        var session = new CancellationTokenSource();
        lock (_gate)
        {
            _session?.Cancel();
            _session = session;
            _browserUrl = odooTabUrl;
        }
        _logger.LogInformation("Desktop tour recording {Session} started", sessionId);
        _ = Task.Run(() => WatchClicksAsync(onStep, session.Token));
    }

    /// <summary>Ends the session; the steps already handed on stand.</summary>
    public void StopSession() => End();

    /// <summary>Ends the session; the extension drops what it was sent.</summary>
    public void CancelSession() => End();

    /// <summary>The Odoo tab the browser shows now, recorded with the next steps.</summary>
    public void UpdateBrowserContext(string? url)
    {
        lock (_gate) _browserUrl = url;
    }

    private void End()
    {
        lock (_gate)
        {
            _session?.Cancel();
            _session = null;
        }
    }

    private async Task WatchClicksAsync(Func<NativeTourStep, Task> onStep, CancellationToken ct)
    {
        var wasDown = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(30, ct);
                var down = (GetAsyncKeyState(VkLeftButton) & 0x8000) != 0;
                if (down && !wasDown)
                {
                    var shot = await _capture.CaptureJpegAsync(80, ct);
                    string? url;
                    lock (_gate) url = _browserUrl;
                    var app = _apps.CurrentAppName;
                    await onStep(new NativeTourStep("native", $"Click in {app}", "", "click", "bottom", url ?? "", app,
                        shot is null ? null : Convert.ToBase64String(shot)));
                }
                wasDown = down;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Desktop tour recording stopped");
        }
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
