using MelbeNor.Persistence;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// What the desktop UI reports about the browser-extension pairing.
/// The browser binds its native-host port at startup and the OS spawns
/// one <c>--native-host</c> process per connected extension instance, so
/// at least one heartbeat within the freshness window means the
/// extension is running now — and its reported origin tells the user
/// whether it's the extension they imported.
/// </summary>
internal sealed class ExtensionConnectionMonitor : IDisposable
{
    // Producers beat every ~8s (Caldafen on a device-state poll, copilot in
    // each service-worker keep-alive burst); 12s tolerates one jittered tick
    // without flapping. The timer re-evaluates after the window and every 4s
    // after that, so the UI settles to red/"not connected" with no further
    // inbound event.
    private static readonly TimeSpan FreshnessWindow = TimeSpan.FromSeconds(12);

    private readonly ISettingsStore _settings;
    private readonly object _lock = new();
    private readonly System.Threading.Timer _freshnessTimer;

    private DateTime? _lastSeen;
    private string? _lastOrigin;
    private bool _lastConnected;

    public ExtensionConnectionMonitor(ISettingsStore settings)
    {
        _settings = settings;
        // First check fires one window after construction, then every 4s on a pool thread. A tour
        // of beats stopping at t=0 therefore reads stale at 12s and is reported at most about 4s
        // later.
        _freshnessTimer = new System.Threading.Timer(_ => Reevaluate(),
            null, FreshnessWindow, TimeSpan.FromSeconds(4));
    }

    /// <summary>Origin of the most recent heartbeat, for the diagnostics panel.</summary>
    public string? LastOrigin { get { lock (_lock) return _lastOrigin; } }

    public bool IsConnected
    {
        // Both false when stale or without an origin; otherwise exactly one of IsConnected and
        // Mismatch is true.
        get { lock (_lock) return IsFresh() && _lastOrigin is { Length: > 0 }
                && ExtensionIdentity.EffectiveIds(_settings).Contains(_lastOrigin); }
    }

    public bool Mismatch
    {
        get { lock (_lock) return IsFresh() && _lastOrigin is { Length: > 0 }
                && !ExtensionIdentity.EffectiveIds(_settings).Contains(_lastOrigin); }
    }

    public event Action? Changed;

    /// <summary>Called on the IPC thread for every inbound heartbeat.</summary>
    public void RecordHeartbeat(string origin)
    {
        lock (_lock)
        {
            // UTC clock: freshness is judged against this machine's clock only.
            _lastSeen = DateTime.UtcNow;
            // An empty origin still refreshes freshness but keeps the previous origin.
            if (!string.IsNullOrEmpty(origin)) _lastOrigin = origin;
        }
        // Called after releasing the lock so Changed handlers never run while _lock is held.
        Reevaluate();
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private bool IsFresh() => _lastSeen is DateTime t && DateTime.UtcNow - t < FreshnessWindow;

    private void Reevaluate()
    {
        bool now = IsConnected;
        var raise = false;
        // Changed fires only on a transition, not on every heartbeat or tick.
        lock (_lock) { if (now != _lastConnected) { _lastConnected = now; raise = true; } }
        if (raise) Changed?.Invoke();
    }

    public void Dispose() => _freshnessTimer.Dispose();
}
