using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MelbeNor.Recording;

/// <summary>
/// Records the microphone (WASAPI capture) and system audio (WASAPI loopback) to WAV files
/// during the session. The microphone is written as one WAV segment per device.
/// </summary>
internal sealed class AudioCapture : IDisposable
{
    private readonly ILogger<AudioCapture> _logger;
    private WasapiCapture? _micCapture;
    private WasapiLoopbackCapture? _sysCapture;
    private WaveFileWriter? _sysWriter;
    private WasapiOut? _silence;
    private string? _sysPath;
    private int _micBufferCount;
    private string? _dir;
    private bool _mono;
    /// <summary>
    /// Read on NAudio capture threads and written by callers, so each buffer sees the latest value.
    /// </summary>
    private volatile bool _micMuted;
    private volatile bool _sysMuted;
    /// <summary>While the video is paused no buffer is written, so the sound keeps its place.</summary>
    private volatile bool _paused;

    /// <summary>Microphone devices are finalized in timeline order. Each segment has its own
    /// completion event so stopping one microphone does not race the next one.</summary>
    private readonly List<MicSegment> _micSegments = new();
    /// <summary>
    /// Holds one event per entry in _micSegments, at the same index.
    /// </summary>
    private readonly List<System.Threading.ManualResetEventSlim> _micSegmentsFinished = new();
    private const int MaxMicSegments = 64;

    internal bool IsRecording { get; private set; }

    /// <summary>Returns the stable timeline clock used to timestamp mic segment changes. Provided by
    /// <see cref="MelbeNor.UI.Record.RecordingSession"/>; if null, segments start at 0.</summary>
    internal Func<double>? TimelineSecondsProvider { get; set; }

    /// <summary>RMS level of the most recent microphone buffer (≈ once per 4 buffers, in [0,1]).
    /// Raised on a NAudio thread, so subscribers must marshal to the UI thread.</summary>
    public event Action<double>? MicLevelChanged;

    public AudioCapture(ILogger<AudioCapture> logger) => _logger = logger;

    /// <summary>Opens the requested capture streams. When a track is muted
    /// (<paramref name="muteMic"/>/<paramref name="muteSystem"/>) the stream still opens but its
    /// samples are discarded and silence is written in their place, keeping the WAV continuous.
    /// System capture has a single global device, so only microphone hardware can be selected.</summary>
    internal void Start(string outputDir, bool recordMic, bool recordSystem, bool mono, bool muteMic = false, bool muteSystem = false,
        string? micDeviceId = null)
    {
        // A second Start while recording is ignored, including its new settings.
        if (IsRecording) return;
        _dir = outputDir;
        _mono = mono;
        _micDeviceId = micDeviceId ?? _micDeviceId;
        Directory.CreateDirectory(outputDir);
        if (recordMic) OpenMic(muteMic);
        if (recordSystem) OpenSystem(muteSystem);
        // Set even if both streams failed to open, so Stop still runs and returns paths.
        IsRecording = true;
    }

    private double TimelineSeconds() => TimelineSecondsProvider?.Invoke() ?? 0;

    private string? _micDeviceId;

    /// <summary>Microphone input to use. While recording, switching closes the current mic
    /// segment and opens a new one on the chosen device.</summary>
    internal void SetMicDevice(string deviceId)
    {
        // Null is treated as an empty id, which resolves to the default microphone.
        var incoming = deviceId ?? "";
        if (_micDeviceId == incoming) return;
        _micDeviceId = incoming;
        // When not recording, this only stores the id for the next Start.
        if (!IsRecording || _micCapture is null) return;

        // Live switch: close the current mic WAV segment and open a new one on the picked
        // device. Keep the mute state of the outgoing segment across the swap so toggling the
        // mic mute and then switching devices doesn't re-enable recording unexpectedly.
        var wasMuted = _micMuted;
        CloseMicSegment();
        OpenMic(wasMuted);
    }

    private void CloseMicSegment()
    {
        var cap = _micCapture;
        // Cleared before stopping, so OpenMic's null check lets the next segment open.
        _micCapture = null;        // detach first so a new segment can be opened
        // StopRecording returns before capture ends. RecordingStopped later disposes this
        // segment's writer and capture.
        try { cap?.StopRecording(); } catch { /* the writer + capture are disposed on RecordingStopped */ }
    }

    private void OpenMic(bool muted)
    {
        if (_micCapture is not null || _dir is null) return;

        // Guard against a runaway loop of device changes.
        if (_micSegments.Count >= MaxMicSegments)
        {
            _logger.LogWarning("Reached the {Max}-segment microphone limit; ignoring further device changes",
                MaxMicSegments);
            return;
        }

        WaveFileWriter? segmentWriter = null;
        System.Threading.ManualResetEventSlim? segmentFinished = null;
        try
        {
            _micMuted = muted;
            var device = MediaDeviceCatalog.ResolveMicrophone(_micDeviceId ?? "");
            _micCapture = device is null ? new WasapiCapture() : new WasapiCapture(device);
            // The index is taken before Add, so mic.0.wav, mic.1.wav and so on match their list
            // positions.
            var segPath = Path.Combine(_dir, $"mic.{_micSegments.Count}.wav");
            segmentWriter = new WaveFileWriter(segPath, _micCapture.WaveFormat);
            _micSegments.Add(new MicSegment(segPath, TimelineSeconds()));
            segmentFinished = new System.Threading.ManualResetEventSlim(false);
            _micSegmentsFinished.Add(segmentFinished);
            // These locals keep the handlers of an old segment bound to its own writer after
            // _micCapture is replaced.
            var localSegmentWriter = segmentWriter;
            var localSegmentFinished = segmentFinished;
            int bits = _micCapture.WaveFormat.BitsPerSample;
            var localCapture = _micCapture;

            _micCapture.DataAvailable += (_, e) =>
            {
                if (_paused) return;
                if (_micMuted)
                {
                    // Mute = write silence for this segment.
                    localSegmentWriter.Write(new byte[e.BytesRecorded], 0, e.BytesRecorded);
                }
                else
                {
                    localSegmentWriter.Write(e.Buffer, 0, e.BytesRecorded);
                    // Level meter: RMS of the newest buffer, computed on the capture thread and
                    // marshalled by whoever subscribes.
                    if (System.Threading.Interlocked.Increment(ref _micBufferCount) % 4 == 0 && e.BytesRecorded > 0)
                        MicLevelChanged?.Invoke(ComputeRms(e.Buffer, e.BytesRecorded, bits));
                }
            };
            // Each mic has its own RecordingStopped subscriber. Capturing this device's
            // writer lets us finalize the WAV segment once our own device stops.
            _micCapture.RecordingStopped += (_, _) =>
            {
                try { localSegmentWriter.Dispose(); } catch { }
                try { localCapture.Dispose(); } catch { }
                // Set last, so Stop's wait returns only after the WAV header has been finalised by
                // Dispose.
                localSegmentFinished.Set();
            };
            _micCapture.StartRecording();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mic capture unavailable");
            try { segmentWriter?.Dispose(); } catch { }
            // Set here so that Stop does not wait on an event that no RecordingStopped will ever
            // set.
            segmentFinished?.Set();
            _micCapture = null;
        }
    }

    private void OpenSystem(bool muted)
    {
        if (_sysCapture is not null || _dir is null) return;
        try
        {
            _sysMuted = muted;
            _sysCapture = new WasapiLoopbackCapture();
            _sysPath = Path.Combine(_dir, "sys.wav");
            _sysWriter = new WaveFileWriter(_sysPath, _sysCapture.WaveFormat);
            _sysCapture.DataAvailable += (_, e) =>
            {
                if (_paused) return;
                // The null-conditional is needed because Stop nulls _sysWriter while buffers may
                // still arrive.
                if (_sysMuted)
                    _sysWriter?.Write(new byte[e.BytesRecorded], 0, e.BytesRecorded);
                else
                    _sysWriter?.Write(e.Buffer, 0, e.BytesRecorded);
            };
            _sysCapture.StartRecording();
            // Loopback hands over nothing while nothing plays, which would drop the quiet spans and
            // put later sound too early; playing silence keeps it delivering at the clock's pace.
            _silence = new WasapiOut();
            _silence.Init(new SilenceProvider(_sysCapture.WaveFormat));
            _silence.Play();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "System audio loopback unavailable");
        }
    }

    /// <summary>Turns the microphone track on or off while recording. Off writes silence; on
    /// opens the microphone if it was never opened.</summary>
    internal void SetMic(bool on)
    {
        if (!IsRecording) return;
        if (on)
        {
            // Opens a new segment stamped at the current timeline position.
            if (_micCapture is null) { OpenMic(false); return; }
            _micMuted = false;
            return;
        }
        _micMuted = true;
    }

    /// <summary>Turns the system audio track on or off while recording. Off writes silence; on
    /// opens the loopback capture if it was never opened.</summary>
    internal void SetSystem(bool on)
    {
        if (!IsRecording) return;
        if (on)
        {
            if (_sysCapture is null) { OpenSystem(false); return; }
            _sysMuted = false;
            return;
        }
        _sysMuted = true;
    }

    /// <summary>Pauses or resumes both tracks with the video.</summary>
    internal void SetPaused(bool paused) => _paused = paused;

    /// <summary>Normalized RMS (0–1) of an interleaved PCM buffer. 16-bit int and 32-bit float
    /// only — other formats read as silence.</summary>
    private static double ComputeRms(byte[] buffer, int byteCount, int bitsPerSample)
    {
        if (bitsPerSample == 16)
        {
            int samples = byteCount / 2;
            if (samples == 0) return 0;
            double sum = 0;
            for (int i = 0; i + 1 < byteCount; i += 2)
            {
                // Dividing by 32768 maps -32768 to -1.0. A constant 16384 gives an RMS of 0.5.
                double s = BitConverter.ToInt16(buffer, i) / 32768.0;
                sum += s * s;
            }
            return Math.Min(1.0, Math.Sqrt(sum / samples));
        }
        // 32-bit buffers are read as IEEE float samples.
        if (bitsPerSample == 32)
        {
            int samples = byteCount / 4;
            if (samples == 0) return 0;
            double sum = 0;
            for (int i = 0; i + 3 < byteCount; i += 4)
            {
                double s = BitConverter.ToSingle(buffer, i);
                sum += s * s;
            }
            // Float samples can exceed ±1.0, so the result is clamped.
            return Math.Min(1.0, Math.Sqrt(sum / samples));
        }
        return 0;
    }

    /// <summary>Stops capture; returns the microphone segment WAVs **in timeline order** and the
    /// system WAV path. A session that never changed mics yields a single segment. The list is
    /// empty when the mic track was off or unavailable (system-only sessions).</summary>
    internal (IReadOnlyList<MicSegment> Mic, string? Sys) Stop()
    {
        // A repeated Stop returns nothing, which makes Stop within Dispose harmless.
        if (!IsRecording) return (Array.Empty<MicSegment>(), null);
        IsRecording = false;
        // Detach the open mic segment from _micCapture, then WAIT for every queued segment's
        // WasapiCapture to be fully disposed (its RecordingStopped subscriber disposes
        // the writer and the capture). This makes sure every mic WAV is finalized
        // before the caller uses the paths. Bounded wait: never hang Stop() on a stuck driver.
        CloseMicSegment();
        // Each segment waits up to 3 s, so the worst case is 64 × 3 = 192 s.
        foreach (var ev in _micSegmentsFinished)
        {
            if (!ev.Wait(TimeSpan.FromSeconds(3)))
                _logger.LogWarning("Timed out waiting for a microphone segment to close");
        }
        // Loopback is not waited on; the writer is disposed and nulled right away.
        _sysCapture?.StopRecording();
        _silence?.Dispose();
        _silence = null;
        _sysWriter?.Dispose();
        _sysWriter = null;
        _sysCapture?.Dispose();
        _sysCapture = null;
        var sysPath = _sysPath;
        _sysPath = null;
        // Returns a copy, so later changes to the list do not affect the caller.
        var micSegments = _micSegments.ToList();
        _micSegments.Clear();
        foreach (var ev in _micSegmentsFinished) ev.Dispose();
        _micSegmentsFinished.Clear();
        return (micSegments, sysPath);
    }

    public void Dispose()
    {
        Stop();
        _sysCapture?.Dispose();
        // Disposed only after Stop has finished waiting on these events.
        foreach (var ev in _micSegmentsFinished) ev.Dispose();
        _micSegmentsFinished.Clear();
    }
}
