using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Core;

/// <summary>
/// Follows the app and window in front (GetForegroundWindow, once a second). Each time it changes,
/// the span the previous one was in front is reported through <see cref="AppSwitched"/> and, while
/// the timer runs and activity tracking is on, queued as an activity row for the server.
/// </summary>
internal sealed class ForegroundAppTracker : IForegroundAppTracker, IDisposable
{
    private readonly IPendingDataStore _pending;
    private readonly TrackingState _state;
    private readonly ISettingsStore _settings;
    private readonly ILogger<ForegroundAppTracker> _logger;
    private readonly object _gate = new();
    private Timer? _timer;
    private (string App, string Title, string? Process, DateTimeOffset Since)? _current;

    public ForegroundAppTracker(IPendingDataStore pending, TrackingState state, ISettingsStore settings, ILogger<ForegroundAppTracker> logger)
    {
        _pending = pending;
        _state = state;
        _settings = settings;
        _logger = logger;
    }

    public event EventHandler<AppEntry>? AppSwitched;

    public string CurrentAppName { get { lock (_gate) return _current?.App ?? ""; } }

    public string CurrentWindowTitle { get { lock (_gate) return _current?.Title ?? ""; } }

    public void Start()
    {
        lock (_gate) _timer ??= new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    /// <summary>Stops following and closes the span of the app in front.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
        Observe(null, DateTimeOffset.UtcNow);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Records what is in front now (null: nothing any more). A change closes the previous app's
    /// span: it is reported and, while the timer runs, queued.
    /// </summary>
    internal void Observe((string App, string Title, string? Process)? front, DateTimeOffset now)
    {
        AppEntry? closed = null;
        lock (_gate)
        {
            if (_current is { } was && front is { } same && was.App == same.App && was.Title == same.Title) return;
            if (_current is { } previous)
                closed = new AppEntry(previous.App, previous.Title, previous.Process, previous.Since, now);
            _current = front is { } f ? (f.App, f.Title, f.Process, now) : null;
        }
        _state.CurrentAppName = front?.App;
        if (closed is null) return;

        AppSwitched?.Invoke(this, closed);
        if (_state.IsTracking && !_state.IsPaused && _settings.ActivityTrackingEnabled)
            _ = QueueAsync(closed);
    }

    private async Task QueueAsync(AppEntry entry)
    {
        try
        {
            await _pending.AppendActivitiesAsync([new ActivityEntry(entry.AppName, entry.WindowTitle, entry.ProcessName, null, null, null,
                (entry.EndedAt - entry.StartedAt).TotalSeconds, Iso(entry.StartedAt), Iso(entry.EndedAt))]);
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Could not queue an activity row");
        }
    }

    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private void Sample()
    {
        try
        {
            var window = GetForegroundWindow();
            if (window == 0) return;
            var title = new StringBuilder(512);
            GetWindowText(window, title, title.Capacity);
            GetWindowThreadProcessId(window, out var pid);
            string? process = null;
            string app;
            try
            {
                using var p = Process.GetProcessById((int)pid);
                process = p.ProcessName;
                app = p.MainModule?.FileVersionInfo.FileDescription is { Length: > 0 } description ? description : p.ProcessName;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                app = process ?? "Unknown";
            }
            Observe((app, title.ToString(), process), DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogDebug("No foreground window on this system");
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}
