using MelbeNor.Persistence;
using Timer = System.Threading.Timer;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// Tracks the Chrome <i>MelbeNor</i> extension's heartbeat and classifies the three
/// pairing states the popup needs. This monitor requires a heartbeat recorded within
/// <see cref="FreshnessWindow"/> and keeps a background tick so the state drops back to
/// "not connected" soon after the heartbeats stop instead of waiting for the next UI poll.
/// </summary>
internal sealed class ExtensionConnectionMonitor : IDisposable {
    private static readonly TimeSpan FreshnessWindow = TimeSpan.FromSeconds(12);

    private readonly ISettingsStore _settings;
    private readonly object _lock = new();
    private readonly Timer _freshnessTimer;
    private DateTime? _lastSeen;
    private string? _lastOrigin;
    private bool _lastConnected;

    /// <summary>Raised, possibly off the UI thread, when <see cref="IsConnected"/> flips.</summary>
    public event Action? Changed;

    public ExtensionConnectionMonitor(ISettingsStore settings) {
        _settings = settings;
        // The first tick comes after one window, then every 4 s. A heartbeat at t=0 goes stale at
        // 12 s, and the drop is noticed by about 16 s at the latest.
        _freshnessTimer = new Timer(_ => Reevaluate(), null, FreshnessWindow, TimeSpan.FromSeconds(4));
    }

    /// <summary>Origin of the last seen extension, or null.</summary>
    public string? LastOrigin { get { lock (_lock) return _lastOrigin; } }

    /// <summary>A fresh heartbeat from an extension on the effective id list.</summary>
    public bool IsConnected {
        get {
            lock (_lock) {
                // IsFresh reads _lastSeen, so it is only called while holding _lock.
                if (!IsFresh()) return false;
                var origin = _lastOrigin;
                // The match is exact and case-sensitive against the ids.
                return origin is { Length: > 0 } && ExtensionIdentity.EffectiveIds(_settings).Contains(origin);
            }
        }
    }

    /// <summary>Extension traffic is arriving, but its id isn't on the effective id list.</summary>
    public bool Mismatch {
        get {
            lock (_lock) {
                // When the heartbeat is stale or no origin has been seen, this and IsConnected are
                // both false, which is the "not connected" state.
                if (!IsFresh()) return false;
                var origin = _lastOrigin;
                return origin is { Length: > 0 } && !ExtensionIdentity.EffectiveIds(_settings).Contains(origin);
            }
        }
    }

    /// <summary>Records a heartbeat from the extension.</summary>
    public void RecordHeartbeat(string origin) {
        lock (_lock) {
            _lastSeen = DateTime.UtcNow;
            // An empty origin still refreshes the timestamp but keeps the previously seen origin.
            if (!string.IsNullOrEmpty(origin)) _lastOrigin = origin;
        }
        Reevaluate();
    }

    private bool IsFresh()
        => _lastSeen is { } seen && DateTime.UtcNow - seen < FreshnessWindow;

    private void Reevaluate() {
        var connected = IsConnected;
        bool changed;
        lock (_lock) {
            changed = connected != _lastConnected;
            _lastConnected = connected;
        }
        // Raised outside _lock so handlers never run while it is held.
        if (changed) Changed?.Invoke();
    }

    public void Dispose() => _freshnessTimer.Dispose();
}
