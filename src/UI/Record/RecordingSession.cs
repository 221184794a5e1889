using System.IO;
using System.Windows;
using MelbeNor.Recording;
using MelbeNor.UI.Overlays;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MelbeNor.UI.Record;

/// <summary>
/// Owns the in-flight recording: the video or GIF recorder, the audio taps and the floating control bar.
/// Stop finalizes the file and opens it in the trim editor.
/// </summary>
internal sealed class RecordingSession : IDisposable
{
    private readonly MelbeNor.Persistence.ISettingsStore? _settings = (Application.Current as App.CaldafenApp)?.GetRequiredService<MelbeNor.Persistence.ISettingsStore>();
    private readonly VideoRecorder? _videoRecorder;
    private readonly GifRecorder? _gifRecorder;
    private readonly AudioCapture _audio;
    private readonly RecordingControlBar _bar;
    private readonly string _outputPath;
    private readonly bool _isGif;
    private readonly ILogger _logger;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _logFactory;
    private CameraBubbleWindow? _cameraBubble;
    private CameraCaptureService? _camera;
    private string? _cameraDeviceId;
    private RecordingBorderWindow? _borderWindow;

    /// <summary>Shows (creating on first use) or hides a mouse/keystroke overlay via DI.</summary>
    private static void ToggleOverlay<T>(bool on) where T : Window
    {
        T? overlay;
        // Any resolution failure just leaves the overlay unchanged instead of failing the toggle
        // from the bar.
        try { overlay = (Application.Current as App.CaldafenApp)?.GetRequiredService<T>(); }
        catch { return; }
        if (overlay is null) return;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The visibility checks make repeated toggles to the same state a no-op.
            if (on && !overlay.IsVisible) { overlay.Show(); return; }
            if (!on && overlay.IsVisible) { overlay.Hide(); }
        });
    }

    internal bool IsRecording => _videoRecorder?.IsRecording == true || _gifRecorder?.IsRecording == true;

    /// <summary>Raised once a recording has been finalized on disk, so the host can refresh its gallery.</summary>
    internal event Action<string, double>? RecordingCompleted;
    internal RecordingSession(string outputPath, bool gif, Rect region, bool mic,
        bool sysAudio, bool mono, int fps, int maxHeight, ILoggerFactory logFactory, int gifMaxWidth = 0,
        bool camera = false, string? micDeviceId = null, string? cameraDeviceId = null)
    {
        _cameraDeviceId = cameraDeviceId;
        _outputPath = outputPath;
        _isGif = gif;
        _logFactory = logFactory;
        _logger = logFactory.CreateLogger<RecordingSession>();
        _audio = new AudioCapture(logFactory.CreateLogger<AudioCapture>());
        _bar = new RecordingControlBar(logFactory.CreateLogger<RecordingControlBar>());

        if (gif)
            _gifRecorder = new GifRecorder(logFactory.CreateLogger<GifRecorder>());
        else
            _videoRecorder = new VideoRecorder(logFactory.CreateLogger<VideoRecorder>());

        _bar.StopRequested += () => _ = StopAndOpenAsync();
        _bar.DiscardRequested += Discard;
        // The video recorder and the sound pause; for a GIF recording this toggle has no effect
        // on capture.
        _bar.PauseToggled += paused => { _audio.SetPaused(paused); if (paused) _videoRecorder?.Pause(); else _videoRecorder?.Resume(); };
        _audio.MicLevelChanged += level => _videoRecorder?.RaiseMicLevel(level);
        if (_videoRecorder is not null) _videoRecorder.MicLevelChanged += _bar.SetMicLevel;
        _bar.MicToggled += on => _audio.SetMic(on);
        _bar.SysAudioToggled += on => _audio.SetSystem(on);
        _bar.MicDeviceSelected += id => { _settings?.Set("recording_mic_device_id", id); _audio.SetMicDevice(id); };
        // Live camera device switch — persists to settings (so the next session opens the same device) and
        // switches the running camera.
        _bar.CameraDeviceSelected += id =>
        {
            _settings?.Set("recording_camera_device_id", id);
            _cameraDeviceId = id;
            _ = _camera?.SwitchDeviceAsync(id);
        };
        // Live camera capture + preview bubble toggle.
        _bar.CameraToggled += on => SetCamera(on);
        _bar.MouseHiToggled += on => ToggleOverlay<MouseHighlightOverlay>(on);
        _bar.KeystrokeToggled += on => ToggleOverlay<KeystrokeDisplayOverlay>(on);
        // Stop and discard both close the bar; the overlays go with it.
        _bar.Closed += (_, _) => { ToggleOverlay<MouseHighlightOverlay>(false); ToggleOverlay<KeystrokeDisplayOverlay>(false); };

        // The first 8 hex characters of a fresh GUID keep concurrent sessions from sharing one
        // audio temp path.
        string audioTemp = Path.Combine(Path.GetTempPath(), "SelvaFen_" + Guid.NewGuid().ToString("N")[..8]);

        if (!gif)
        {
            _videoRecorder!.Start(new VideoRecorderOptions(
                outputPath,
                region,
                fps,
                maxHeight,
                mic,
                sysAudio,
                mono,
                false,
                false,
                false));
        }
        else
        {
            _gifRecorder!.Start(new GifRecorderOptions(outputPath, region, fps, gifMaxWidth));
        }

        // Border frame around the capture region.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _borderWindow = new RecordingBorderWindow(region, System.Windows.Media.Color.FromRgb(255, 69, 0));
            _borderWindow.Show();
        });

        // The audio capture reads the video recorder's timeline so its segments line up with
        // paused video; for a GIF this is always 0.
        _audio.TimelineSecondsProvider = () => _videoRecorder?.TimelineSeconds ?? 0;
        _audio.Start(audioTemp, mic, sysAudio, mono, false, false, micDeviceId);
        // Camera is opt-in via the bar's camera toggle.
        if (camera)
            SetCamera(true);

        // The bar is synced to the options this session actually started with before it is shown,
        // so its toggles match the live capture state.
        _bar.SetToggleState(mic, sysAudio, camera, false, false, false);
        _bar.SetDeviceSelection(micDeviceId, cameraDeviceId);
        _bar.StartTimer();
        _bar.Show();
    }

    /// <summary>Starts/stops live camera capture + the preview bubble; frames feed the video recorder when capturing.</summary>
    private async void SetCamera(bool on)
    {
        try
        {
            if (on)
            {
                _camera ??= new Recording.CameraCaptureService(_logFactory.CreateLogger<Recording.CameraCaptureService>());
                // The bubble is still shown when the camera fails to start, just without a camera
                // attached, and frames are only wired to the recorder on success.
                bool ok = await _camera.StartAsync(_cameraDeviceId);
                // Window creation must happen on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _cameraBubble ??= new CameraBubbleWindow();
                    if (ok) _cameraBubble.AttachCamera(_camera);
                    _cameraBubble.Show();
                });
                if (ok && _videoRecorder is not null)
                {
                    // The recorder pulls frames on demand; setting this to null on toggle-off
                    // stops camera compositing without stopping the recorder.
                    _videoRecorder.CameraFrameProvider = () => _camera.SnapshotGdiBitmap();
                }
            }
            else
            {
                if (_videoRecorder is not null) _videoRecorder.CameraFrameProvider = null;
                _camera?.Stop();
                Application.Current.Dispatcher.Invoke(() => _cameraBubble?.Hide());
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "camera toggle failed");
        }
    }

    internal async Task<string?> StopAsync()
    {
        // Audio is stopped first so its segment list and system track are final before being muxed
        // into the video. Stop waits for each microphone's RecordingStopped, which NAudio posts to
        // this (UI) thread, so it runs on a worker while this thread stays free to deliver them.
        var (micSegments, sysPath) = await Task.Run(() => _audio.Stop());
        _camera?.Stop();
        _bar.Close();
        Application.Current?.Dispatcher.Invoke(() => { _cameraBubble?.Close(); _borderWindow?.Close(); _borderWindow = null; });

        if (_isGif && _gifRecorder is not null)
        {
            return await _gifRecorder.StopAndSaveAsync();
        }

        if (_videoRecorder is not null)
        {
            // Stopping the recorder and muxing run on a worker thread so the UI thread is not
            // blocked while the file is finalized; muxing must wait for Stop so the video file is
            // complete. Without ffmpeg the recorder wrote a GIF instead, which takes no sound.
            string? written = null;
            await Task.Run(() =>
            {
                _videoRecorder.Stop();
                written = _videoRecorder.WrittenPath;
                if (written == _outputPath)
                    VideoMuxer.MuxAudio(_outputPath, micSegments, sysPath, _logger);
            });
            return written is not null && File.Exists(written) ? written : null;
        }

        return null;
    }

    internal void RequestStop() => _ = StopAndOpenAsync();

    private async Task StopAndOpenAsync()
    {
        // Elapsed time is read before stopping, because StopAsync closes the bar that tracks it.
        double duration = _bar.ElapsedSeconds;
        var path = await StopAsync();
        if (path is null) return;
        // The toast and RecordingCompleted only fire after the trim editor dialog has closed.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            new TrimEditorWindow(path, duration).ShowDialog();
        });
        (Application.Current as App.CaldafenApp)?.GetRequiredService<UI.Main.MainWindow>()?.ShowToast("Recording saved successfully", 2200, true);
        RecordingCompleted?.Invoke(path, duration);
    }

    private async void Discard()
    {
        await Task.Run(() => _audio.Stop());
        _camera?.Stop();
        _videoRecorder?.Stop();
        // Awaited, so the GIF is written before the delete below removes it.
        var gifPath = _gifRecorder is null ? null : await _gifRecorder.StopAndSaveAsync();
        _bar.Close();
        Application.Current?.Dispatcher.Invoke(() => { _cameraBubble?.Close(); _borderWindow?.Close(); _borderWindow = null; });
        // Delete the partial capture, and the GIF the video fallback wrote in its place.
        foreach (var path in new[] { _outputPath, gifPath, _videoRecorder?.WrittenPath })
            try { if (path is not null && File.Exists(path)) File.Delete(path); } catch { }
    }

    public void Dispose()
    {
        _videoRecorder?.Dispose();
        _gifRecorder?.Dispose();
        _audio.Dispose();
        _camera?.Dispose();
    }
}
