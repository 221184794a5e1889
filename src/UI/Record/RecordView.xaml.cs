using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelbeNor.App;
using MelbeNor.Capture;
using MelbeNor.Persistence;
using MelbeNor.Recording;
using MelbeNor.UI.Main;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Record;

/// <summary>
/// The "record" section of the main window: starting a recording, its options, and the gallery
/// over the RecordViewModel singleton. <see cref="RequestRecord"/> starts a recording from anywhere.
/// </summary>
public partial class RecordView : UserControl
{
    /// <summary>The recording running or last run; one runs at a time.</summary>
    private static RecordingSession? _session;
    private static bool _starting;

    private readonly ISettingsStore? _settings;
    private bool _loadingOptions;

    public RecordView()
    {
        InitializeComponent();
        foreach (var icon in new[] { RX.Fullscreen, RX.Crop, RX.ExternalLink, RX.DeleteBin, RX.Play, RX.Scissors, RX.FileCopy, RX.Film })
            Resources["Glyph" + icon] = RxGlyphs.Text(icon);
        Resources["GlyphFont"] = new FontFamily(RxGlyphs.FontFamily);
        var app = Application.Current as CaldafenApp;
        DataContext = app?.GetRequiredService<RecordViewModel>();
        _settings = app?.GetRequiredService<ISettingsStore>();
        LoadOptions();
        // Files may have come or gone while another section was shown.
        Loaded += (_, _) => (DataContext as RecordViewModel)?.Refresh();
    }

    /// <summary>
    /// Starts a recording: "screen" records a whole screen (the only one, or the one the user
    /// picks), "region" a part the user drags, "window" the window of the application the user
    /// picks. It reads the format, sound, camera, device and frame rate settings; the gallery shows
    /// the file once it is saved. The tray, the toolbar and the hotkeys call it; while a recording
    /// runs, it does nothing.
    /// </summary>
    public static void RequestRecord(string mode)
    {
        if (Application.Current is not CaldafenApp app) return;
        app.Dispatcher.InvokeAsync(() => StartAsync(app, mode));
    }

    private static async Task StartAsync(CaldafenApp app, string mode)
    {
        if (_starting || _session?.IsRecording == true) return;
        _starting = true;
        var main = app.GetService<MainWindow>();
        try
        {
            // The main window leaves the screen first, so neither the region picker's still nor the
            // video shows it.
            if (main is not null) main.WindowState = WindowState.Minimized;
            await Task.Delay(250);
            var picked = mode switch { "region" => PickRegion(), "window" => PickWindow(), _ => PickScreen() };
            if (picked is not { Width: > 0, Height: > 0 } region)
            {
                main?.ShowAndActivate();
                return;
            }

            _session?.Dispose();
            _session = null;
            var settings = app.GetRequiredService<ISettingsStore>();
            var gif = settings.GetString(SettingsKeys.RecordingDefaultFormat, "mp4") == "gif";
            var folder = app.GetRequiredService<RecordingStore>().Directory;
            var path = Path.Combine(folder, $"Recording {DateTime.Now:yyyy-MM-dd HH.mm.ss}.{(gif ? "gif" : "mp4")}");
            var fps = Math.Max(1, gif ? settings.GetInt(SettingsKeys.RecordingGifFps, 15) : settings.GetInt(SettingsKeys.RecordingFps, 30));
            var session = new RecordingSession(path, gif, region,
                settings.GetBool(SettingsKeys.RecordingMicEnabled, true),
                settings.GetBool(SettingsKeys.RecordingSystemAudio, false),
                false, fps, 0, app.GetRequiredService<ILoggerFactory>(), 800,
                settings.GetBool(SettingsKeys.RecordingShowCameraBubble, false),
                settings.GetString(SettingsKeys.RecordingMicDeviceId),
                settings.GetString(SettingsKeys.RecordingCameraDeviceId));
            session.RecordingCompleted += (_, _) => OnCompleted(app, session);
            _session = session;
        }
        catch (Exception ex)
        {
            app.GetService<ILoggerFactory>()?.CreateLogger<RecordView>().LogError(ex, "The recording could not start");
            main?.ShowAndActivate();
            main?.ShowToast("The recording could not start", 3000, false);
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>Stops the running recording, as its control bar's stop does; nothing when none runs.</summary>
    public static void StopRecording()
    {
        if (_session?.IsRecording == true) _session.RequestStop();
    }

    /// <summary>The whole of the only screen, or of the one picked, in screen pixels.</summary>
    private static Rect? PickScreen()
    {
        var monitors = MonitorEnumerator.GetAll();
        var monitor = monitors.Count == 1 ? monitors[0] : MonitorPickerWindow.Pick("Select the screen to record");
        return monitor?.Bounds;
    }

    /// <summary>The region dragged over the desktop, in screen pixels; null when cancelled.</summary>
    private static Rect? PickRegion() =>
        RegionSelectorWindow.PickForCaptureWithImage() is null ? null : RegionSelectorWindow.LastRegion;

    /// <summary>The bounds of the front window of the application picked; null when cancelled.</summary>
    private static Rect? PickWindow() =>
        ApplicationPickerWindow.Pick("Select the application to record")?.Bounds;

    /// <summary>The file is saved (and trimmed, if the user did): the gallery shows it.</summary>
    private static void OnCompleted(CaldafenApp app, RecordingSession session)
    {
        app.GetRequiredService<RecordViewModel>().Refresh();
        if (app.GetService<MainWindow>() is { } main)
        {
            main.ViewModel.ActiveSection = "record";
            main.ShowAndActivate();
        }
        session.Dispose();
        if (_session == session) _session = null;
    }

    private void LoadOptions()
    {
        if (_settings is null) return;
        _loadingOptions = true;
        FormatBox.SelectedIndex = _settings.GetString(SettingsKeys.RecordingDefaultFormat, "mp4") == "gif" ? 1 : 0;
        MicBox.IsChecked = _settings.GetBool(SettingsKeys.RecordingMicEnabled, true);
        SystemAudioBox.IsChecked = _settings.GetBool(SettingsKeys.RecordingSystemAudio, false);
        CameraBox.IsChecked = _settings.GetBool(SettingsKeys.RecordingShowCameraBubble, false);
        _loadingOptions = false;
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingOptions || _settings is null) return;
        _settings.Set(SettingsKeys.RecordingDefaultFormat, (FormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "mp4");
        _settings.Set(SettingsKeys.RecordingMicEnabled, MicBox.IsChecked == true);
        _settings.Set(SettingsKeys.RecordingSystemAudio, SystemAudioBox.IsChecked == true);
        _settings.Set(SettingsKeys.RecordingShowCameraBubble, CameraBox.IsChecked == true);
    }

    private void RecordScreen_Click(object sender, RoutedEventArgs e) => RequestRecord("screen");

    private void RecordRegion_Click(object sender, RoutedEventArgs e) => RequestRecord("region");
}
