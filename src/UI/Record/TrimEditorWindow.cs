using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Recording;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.UI.Record;

/// <summary>
/// Shows a recording and lets the user keep a part of it: a start and an end, then "Save trimmed
/// copy" writes "Name-trimmed" beside the original with ffmpeg, as the recorder runs it. The
/// original stays as it is.
/// </summary>
internal sealed class TrimEditorWindow : Window
{
    private readonly string _path;
    private readonly bool _isGif;
    private readonly ILogger _logger;
    private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, ScrubbingEnabled = true, Stretch = Stretch.Uniform };
    private readonly Slider _start = new() { Minimum = 0, SmallChange = 0.1, LargeChange = 1 };
    private readonly Slider _end = new() { Minimum = 0, SmallChange = 0.1, LargeChange = 1 };
    private readonly TextBlock _span = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _save = new() { Content = "Save trimmed copy", Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
    private readonly Button _play = new() { Content = "Play", MinWidth = 70 };
    private bool _playing;

    internal TrimEditorWindow(string path, double durationSeconds)
    {
        _path = path;
        _isGif = path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        _logger = (Application.Current as App.CaldafenApp)?.GetService<ILoggerFactory>()?.CreateLogger<TrimEditorWindow>()
                  ?? NullLogger<TrimEditorWindow>.Instance;
        Title = "Trim recording — " + System.IO.Path.GetFileName(path);
        Width = 760;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The app lives in the tray, so the editor must come up over whatever window is in front.
        Topmost = true;
        FontFamily = AppFonts.Brand;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        SetResourceReference(ForegroundProperty, "InkBrush");

        UIElement preview;
        if (_isGif)
        {
            var still = new BitmapImage();
            still.BeginInit();
            still.CacheOption = BitmapCacheOption.OnLoad;
            still.UriSource = new Uri(path);
            still.EndInit();
            preview = new Image { Source = still, Stretch = Stretch.Uniform };
            _play.Visibility = Visibility.Collapsed;
        }
        else
        {
            _video.Source = new Uri(path);
            _video.MediaOpened += (_, _) =>
            {
                if (_end.Maximum <= 0 && _video.NaturalDuration.HasTimeSpan)
                    SetDuration(_video.NaturalDuration.TimeSpan.TotalSeconds);
                _video.Pause();
            };
            _video.MediaEnded += (_, _) => StopPlaying();
            preview = _video;
            // Play opens the file; MediaOpened pauses it on the first frame.
            Loaded += (_, _) => _video.Play();
        }

        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var close = new Button { Content = "Close", IsCancel = true };
        foreach (var b in new[] { _play, close, _save }) b.SetResourceReference(StyleProperty, b == _save ? "FxButtonPrimaryStyle" : "FxButtonStyle");
        close.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(close);
        buttons.Children.Add(_save);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);

        var sliders = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        sliders.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sliders.ColumnDefinitions.Add(new ColumnDefinition());
        sliders.RowDefinitions.Add(new RowDefinition());
        sliders.RowDefinitions.Add(new RowDefinition());
        sliders.RowDefinitions.Add(new RowDefinition());
        AddRow(sliders, 0, new TextBlock { Text = "Start", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) }, _start);
        AddRow(sliders, 1, new TextBlock { Text = "End", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) }, _end);
        var playRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(_play, Dock.Left);
        playRow.Children.Add(_play);
        _span.Margin = new Thickness(12, 0, 0, 0);
        playRow.Children.Add(_span);
        Grid.SetRow(playRow, 2);
        Grid.SetColumnSpan(playRow, 2);
        sliders.Children.Add(playRow);
        DockPanel.SetDock(sliders, Dock.Bottom);
        root.Children.Add(sliders);

        root.Children.Add(new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(6), Child = preview });
        Content = root;

        _start.ValueChanged += (_, _) =>
        {
            if (_start.Value > _end.Value) _end.Value = _start.Value;
            Seek(_start.Value);
            ShowSpan();
        };
        _end.ValueChanged += (_, _) =>
        {
            if (_end.Value < _start.Value) _start.Value = _end.Value;
            Seek(_end.Value);
            ShowSpan();
        };
        _play.Click += (_, _) => TogglePlay();
        _save.Click += async (_, _) => await SaveAsync();
        Closed += (_, _) => _video.Close();

        SetDuration(durationSeconds);
    }

    private static void AddRow(Grid grid, int row, UIElement label, UIElement slider)
    {
        Grid.SetRow(label, row);
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        grid.Children.Add(label);
        grid.Children.Add(slider);
    }

    /// <summary>The length of the recording; unknown (0) until the video says it.</summary>
    private void SetDuration(double seconds)
    {
        var known = seconds > 0;
        _start.Maximum = _end.Maximum = known ? seconds : 0;
        _start.Value = 0;
        _end.Value = _end.Maximum;
        _save.IsEnabled = known;
        ShowSpan();
        if (!known && _isGif) _status.Text = "The length of this GIF is not known, so it cannot be trimmed here.";
    }

    private void ShowSpan() =>
        _span.Text = $"{Label(_start.Value)} – {Label(_end.Value)}  ({Label(_end.Value - _start.Value)} kept)";

    private static string Label(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"m\:ss\.f");

    private void Seek(double seconds)
    {
        if (_isGif) return;
        StopPlaying();
        _video.Position = TimeSpan.FromSeconds(seconds);
    }

    private void TogglePlay()
    {
        if (_playing) { StopPlaying(); return; }
        if (_video.Position.TotalSeconds >= _end.Value) _video.Position = TimeSpan.FromSeconds(_start.Value);
        _video.Play();
        _playing = true;
        _play.Content = "Pause";
    }

    private void StopPlaying()
    {
        _video.Pause();
        _playing = false;
        _play.Content = "Play";
    }

    private async Task SaveAsync()
    {
        // The whole recording kept: nothing to write.
        if (_start.Value <= 0 && _end.Value >= _end.Maximum)
        {
            Close();
            return;
        }
        StopPlaying();
        _save.IsEnabled = false;
        _status.Text = "Saving…";
        var output = Ffmpeg.TrimmedPath(_path);
        var args = Ffmpeg.TrimArguments(_path, _start.Value, _end.Value, output);
        var ok = await Task.Run(() => Ffmpeg.Run(args, TimeSpan.FromMinutes(10), _logger));
        if (ok && System.IO.File.Exists(output))
        {
            Close();
            return;
        }
        _status.Text = "The recording could not be trimmed. ffmpeg must sit beside the app or be on PATH.";
        _save.IsEnabled = true;
    }
}
