using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelbeNor.Recording;
using MelbeNor.UI.Overlays;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Record;

/// <summary>
/// The floating bar of a running recording: the time, pause, the microphone with its level and
/// device, system audio, the camera and its device, the mouse and keystroke overlays, stop and
/// discard. It only reports what the user does; the session acts on it. It is left out of the
/// capture, so it never shows in the video.
/// </summary>
internal sealed class RecordingControlBar : Window
{
    private readonly ILogger<RecordingControlBar> _logger;
    private readonly StackPanel _bar = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _time = new() { FontFamily = new FontFamily("Consolas"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0), Text = "0:00" };
    private readonly ProgressBar _micLevel = new() { Width = 36, Height = 4, Maximum = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
    private readonly ComboBox _micDevices = new() { Width = 150, DisplayMemberPath = nameof(MediaDevice.Name), ToolTip = "Microphone" };
    private readonly ComboBox _cameraDevices = new() { Width = 150, DisplayMemberPath = nameof(MediaDevice.Name), ToolTip = "Camera" };
    private readonly ToggleButton _pause, _mic, _sys, _camera, _mouseHi, _keystrokes;
    private readonly Stopwatch _elapsed = new();
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _syncing;
    private bool _ending;
    private string? _micId, _cameraId;

    internal event Action? StopRequested;
    internal event Action? DiscardRequested;
    internal event Action<bool>? PauseToggled;
    internal event Action<bool>? MicToggled;
    internal event Action<bool>? SysAudioToggled;
    internal event Action<bool>? CameraToggled;
    internal event Action<bool>? MouseHiToggled;
    internal event Action<bool>? KeystrokeToggled;
    internal event Action<string>? MicDeviceSelected;
    internal event Action<string>? CameraDeviceSelected;

    internal RecordingControlBar(ILogger<RecordingControlBar> logger)
    {
        _logger = logger;
        Title = "Recording";
        OverlayWindows.MakeFloating(this);
        SizeToContent = SizeToContent.WidthAndHeight;
        SetResourceReference(ForegroundProperty, "InkBrush");

        var grip = Glyph(RX.Draggable, 15);
        grip.Cursor = Cursors.SizeAll;
        grip.ToolTip = "Drag to move";
        grip.MouseLeftButtonDown += (_, _) => DragMove();
        _bar.Children.Add(grip);
        var dot = Glyph(RX.RecordCircle, 13);
        dot.Foreground = Brushes.Red;
        dot.Margin = new Thickness(6, 0, 0, 0);
        _bar.Children.Add(dot);
        _bar.Children.Add(_time);

        _pause = Toggle(RX.PauseFill, RX.Play, "Pause", "Resume", on =>
        {
            if (on) _elapsed.Stop(); else _elapsed.Start();
            PauseToggled?.Invoke(on);
        });
        Divider();
        _mic = Toggle(RX.Mic, RX.MicOff, "Mute the microphone", "Unmute the microphone", on => MicToggled?.Invoke(on), onWhenChecked: true);
        _bar.Children.Add(_micLevel);
        _bar.Children.Add(_micDevices);
        _sys = Toggle(RX.VolumeUp, RX.VolumeMute, "Mute system audio", "Record system audio", on => SysAudioToggled?.Invoke(on), onWhenChecked: true);
        Divider();
        _camera = Toggle(RX.Camera, RX.Camera, "Hide the camera", "Show the camera", on => CameraToggled?.Invoke(on), onWhenChecked: true);
        _bar.Children.Add(_cameraDevices);
        _mouseHi = Toggle(RX.Cursor, RX.Cursor, "Stop highlighting the mouse", "Highlight the mouse and its clicks", on => MouseHiToggled?.Invoke(on), onWhenChecked: true);
        _keystrokes = Toggle(RX.Keyboard, RX.Keyboard, "Stop showing shortcuts", "Show the shortcuts pressed", on => KeystrokeToggled?.Invoke(on), onWhenChecked: true);
        Divider();
        var stop = Button(RX.StopFill, "Stop and save", () => End(StopRequested));
        stop.Foreground = Brushes.Red;
        Button(RX.DeleteBin, "Discard the recording", () => End(DiscardRequested));

        var chrome = new Border
        {
            Margin = new Thickness(8),
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = _bar,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
        };
        chrome.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        chrome.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Content = chrome;

        _micDevices.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _micDevices.SelectedItem is MediaDevice d) MicDeviceSelected?.Invoke(d.Id);
        };
        _cameraDevices.SelectionChanged += (_, _) =>
        {
            if (!_syncing && _cameraDevices.SelectedItem is MediaDevice d) CameraDeviceSelected?.Invoke(d.Id);
        };
        _clock.Tick += (_, _) => ShowTime();
        SourceInitialized += (_, _) => OverlayWindows.ExcludeFromCapture(this);
        // First shown centred at the top of the primary screen's work area.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Top + 8;
        };

        Fill(_micDevices, MediaDeviceCatalog.Microphones(), "Default microphone", () => _micId);
        _ = LoadCamerasAsync();
    }

    /// <summary>Recorded time so far, paused time left out.</summary>
    internal double ElapsedSeconds => _elapsed.Elapsed.TotalSeconds;

    /// <summary>Shows the state the session started with; raises no event.</summary>
    internal void SetToggleState(bool mic, bool sys, bool camera, bool mouseHi, bool keystrokes, bool paused)
    {
        _mic.IsChecked = mic;
        _sys.IsChecked = sys;
        _camera.IsChecked = camera;
        _mouseHi.IsChecked = mouseHi;
        _keystrokes.IsChecked = keystrokes;
        _pause.IsChecked = paused;
        foreach (var toggle in new[] { _pause, _mic, _sys, _camera, _mouseHi, _keystrokes }) ShowToggle(toggle);
    }

    /// <summary>Selects the devices the session uses; null or "" is the default one.</summary>
    internal void SetDeviceSelection(string? micId, string? cameraId)
    {
        _micId = micId ?? "";
        _cameraId = cameraId ?? "";
        Select(_micDevices, _micId);
        Select(_cameraDevices, _cameraId);
    }

    internal void StartTimer()
    {
        _elapsed.Restart();
        _clock.Start();
        ShowTime();
    }

    /// <summary>The microphone level in [0, 1]; raised on an audio thread.</summary>
    internal void SetMicLevel(double level) => Dispatcher.BeginInvoke(() => _micLevel.Value = level);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Alt+F4 stops and saves, as the stop button does; the session closes the bar itself once
        // the file is finalized.
        if (e.Key == Key.System && e.SystemKey == Key.F4)
        {
            e.Handled = true;
            End(StopRequested);
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _clock.Stop();
        _elapsed.Stop();
        base.OnClosed(e);
    }

    /// <summary>Stop or discard, once: a second click does nothing.</summary>
    private void End(Action? request)
    {
        if (_ending) return;
        _ending = true;
        _clock.Stop();
        _elapsed.Stop();
        IsEnabled = false;
        request?.Invoke();
    }

    private async Task LoadCamerasAsync()
    {
        try
        {
            var cameras = await MediaDeviceCatalog.CamerasAsync();
            Fill(_cameraDevices, cameras, "Default camera", () => _cameraId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cameras could not be listed");
        }
    }

    private void Fill(ComboBox box, IReadOnlyList<MediaDevice> devices, string defaultName, Func<string?> selected)
    {
        _syncing = true;
        box.Items.Clear();
        box.Items.Add(new MediaDevice("", defaultName));
        foreach (var device in devices) box.Items.Add(device);
        _syncing = false;
        Select(box, selected() ?? "");
    }

    private void Select(ComboBox box, string id)
    {
        _syncing = true;
        box.SelectedItem = box.Items.Cast<MediaDevice>().FirstOrDefault(d => d.Id == id, box.Items.Count > 0 ? (MediaDevice)box.Items[0]! : default);
        _syncing = false;
    }

    private void ShowTime()
    {
        var t = _elapsed.Elapsed;
        _time.Text = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    private ToggleButton Toggle(RX checkedIcon, RX uncheckedIcon, string checkedTip, string uncheckedTip, Action<bool> changed, bool onWhenChecked = false)
    {
        var toggle = new ToggleButton
        {
            Width = 32, Height = 32, Margin = new Thickness(1, 0, 1, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Tag = (checkedIcon, uncheckedIcon, checkedTip, uncheckedTip, onWhenChecked),
        };
        toggle.SetResourceReference(ForegroundProperty, "InkBrush");
        // Click, not Checked: only the user's clicks raise the bar's events.
        toggle.Click += (_, _) =>
        {
            ShowToggle(toggle);
            changed(toggle.IsChecked == true);
        };
        ShowToggle(toggle);
        _bar.Children.Add(toggle);
        return toggle;
    }

    private static void ShowToggle(ToggleButton toggle)
    {
        var (checkedIcon, uncheckedIcon, checkedTip, uncheckedTip, onWhenChecked) = ((RX, RX, string, string, bool))toggle.Tag;
        var on = toggle.IsChecked == true;
        toggle.Content = Glyph(on ? checkedIcon : uncheckedIcon, 15);
        toggle.ToolTip = on ? checkedTip : uncheckedTip;
        // A switched-off track or overlay is dimmed; pause shows its state by its icon.
        toggle.Opacity = onWhenChecked && !on ? 0.45 : 1;
    }

    private Button Button(RX icon, string tip, Action click)
    {
        var button = new Button
        {
            Width = 32, Height = 32, Margin = new Thickness(1, 0, 1, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = tip, Content = Glyph(icon, 15),
        };
        button.SetResourceReference(ForegroundProperty, "InkBrush");
        button.Click += (_, _) => click();
        _bar.Children.Add(button);
        return button;
    }

    private void Divider()
    {
        var line = new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4) };
        line.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        _bar.Children.Add(line);
    }

    private static TextBlock Glyph(RX icon, double size) => new()
    {
        Text = RxGlyphs.Text(icon),
        FontFamily = new FontFamily(RxGlyphs.FontFamily),
        FontSize = size,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
}
