using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Core;

/// <summary>
/// How busy the keyboard and mouse are: the share of the last minute's seconds in which Windows
/// saw input (GetLastInputInfo), from 0 to 100.
/// </summary>
internal sealed class ActivityMonitor : IActivityMonitor, IDisposable
{
    private const int WindowSeconds = 60;

    private readonly ILogger<ActivityMonitor> _logger;
    private readonly Queue<bool> _seconds = new();
    private readonly object _gate = new();
    private Timer? _timer;
    private uint _lastInput;

    public ActivityMonitor(ILogger<ActivityMonitor> logger) => _logger = logger;

    public void Start()
    {
        lock (_gate) _timer ??= new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _seconds.Clear();
        }
    }

    public int GetActivityLevel()
    {
        lock (_gate) return _seconds.Count == 0 ? 0 : _seconds.Count(active => active) * 100 / _seconds.Count;
    }

    private void Sample()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        try
        {
            if (!GetLastInputInfo(ref info)) return;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogDebug("No input information on this system");
            Stop();
            return;
        }
        lock (_gate)
        {
            _seconds.Enqueue(info.Time != _lastInput);
            _lastInput = info.Time;
            while (_seconds.Count > WindowSeconds) _seconds.Dequeue();
        }
    }

    public void Dispose() => Stop();

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
