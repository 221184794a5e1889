using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelbeNor.Core;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Tray;

/// <summary>
/// The floating, always-on-top bar: screenshot and recording buttons, the timer with start/stop,
/// and a button that hides the bar. The tray sets what each button does. It shows while the
/// setting <see cref="VisibleKey"/> is on (the default); Settings turns it back on.
/// </summary>
public partial class QuickAccessToolbar : Window
{
    /// <summary>Whether the bar shows (bool, default true).</summary>
    internal const string VisibleKey = "general.quickAccessToolbar";

    private readonly ISettingsStore _settings;
    private readonly TrackingState _tracking;
    private readonly ILogger<QuickAccessToolbar> _logger;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock _timerText;
    private readonly Button _trackButton;

    internal QuickAccessToolbar(ISettingsStore settings, TrackingState tracking, ILogger<QuickAccessToolbar> logger)
    {
        InitializeComponent();
        _settings = settings;
        _tracking = tracking;
        _logger = logger;

        var grip = Glyph(RX.Draggable, "Drag to move");
        grip.Cursor = Cursors.SizeAll;
        grip.MouseLeftButtonDown += (_, _) => DragMove();
        Bar.Children.Add(grip);
        Tool(RX.Fullscreen, "Screenshot — full screen", () => OnCaptureFullscreen?.Invoke());
        Tool(RX.Crop, "Screenshot — region", () => OnCaptureRegion?.Invoke());
        Tool(RX.Window, "Screenshot — window", () => OnCaptureWindow?.Invoke());
        Divider();
        Tool(RX.RecordCircle, "Record the screen", () => OnRecordScreen?.Invoke());
        Tool(RX.Focus3, "Record a region", () => OnRecordRegion?.Invoke());
        Divider();
        _timerText = new TextBlock { FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 2, 0) };
        Bar.Children.Add(_timerText);
        _trackButton = Tool(RX.Play, "Start tracking", ToggleTracking);
        Divider();
        Tool(RX.CloseFill, "Hide the toolbar (Settings shows it again)", () => _settings.Set(VisibleKey, false));

        _clock.Tick += (_, _) => ShowTimer();
        _settings.SettingChanged += key =>
        {
            if (key == VisibleKey) Dispatcher.InvokeAsync(ApplyVisibility);
        };
        ApplyVisibility();
    }

    public Action? OnCaptureFullscreen { get; set; }
    public Action? OnCaptureRegion { get; set; }
    public Action? OnCaptureWindow { get; set; }
    public Action? OnRecordScreen { get; set; }
    public Action? OnRecordRegion { get; set; }
    public Func<Task>? OnStartTracking { get; set; }
    public Func<Task>? OnStopTracking { get; set; }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A singleton: hide rather than close. The app's own shutdown closes it regardless.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void ApplyVisibility()
    {
        if (!_settings.GetBool(VisibleKey, true))
        {
            _clock.Stop();
            Hide();
            return;
        }
        if (double.IsNaN(Left))
        {
            // First show: centred at the top of the primary screen's work area.
            var content = (UIElement)Content;
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - content.DesiredSize.Width) / 2;
            Top = area.Top;
        }
        ShowTimer();
        _clock.Start();
        Show();
    }

    private void ShowTimer()
    {
        var tracking = _tracking.IsTracking;
        _timerText.Text = _tracking.ElapsedFormatted;
        ((TextBlock)_trackButton.Content).Text = RxGlyphs.Text(tracking ? RX.StopFill : RX.Play);
        _trackButton.ToolTip = tracking ? "Stop tracking" : "Start tracking";
    }

    private async void ToggleTracking()
    {
        var start = !_tracking.IsTracking;
        var action = start ? OnStartTracking : OnStopTracking;
        if (action is null) return;
        // Disabled while the server call runs, so a second click can't start or stop twice.
        _trackButton.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Quick Access Toolbar: could not {Action} tracking", start ? "start" : "stop");
        }
        finally
        {
            _trackButton.IsEnabled = true;
            ShowTimer();
        }
    }

    private Button Tool(RX icon, string tip, Action click)
    {
        var button = new Button { Style = (Style)FindResource("ToolButton"), ToolTip = tip, Content = Glyph(icon, null) };
        button.Click += (_, _) => click();
        Bar.Children.Add(button);
        return button;
    }

    private static TextBlock Glyph(RX icon, string? tip) => new()
    {
        Text = RxGlyphs.Text(icon),
        FontFamily = new FontFamily(RxGlyphs.FontFamily),
        ToolTip = tip,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(4, 0, 4, 0),
    };

    private void Divider()
    {
        var line = new Border { Width = 1, Margin = new Thickness(4, 6, 4, 6) };
        line.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        Bar.Children.Add(line);
    }
}
