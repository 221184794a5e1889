using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.UI.Auth;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Main;

/// <summary>
/// The one main window (a singleton): the section rail, the section shown, toasts and the update
/// banner. Closing hides it; the tray shows it again.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AuthSession _auth;
    private readonly ILogger<MainWindow> _logger;
    private readonly Dictionary<string, UIElement> _views = new();
    private readonly DispatcherTimer _toastTimer = new();
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    internal MainWindow(TrackingState tracking, ISettingsStore settings, ICredentialStore credentials,
        AuthSession auth, AvatarService avatar, ILogger<MainWindow> logger)
    {
        InitializeComponent();
        _auth = auth;
        _logger = logger;
        ViewModel = new MainWindowViewModel(tracking, settings, auth, avatar);
        DataContext = ViewModel;
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainWindowViewModel.ActiveSection)
                or nameof(MainWindowViewModel.IsLoginShown) or nameof(MainWindowViewModel.IsLoggedIn))
                Dispatcher.Invoke(ShowSection); // the login state can change on the pipe's thread
        };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        _clock.Tick += (_, _) => TimerText.Text = tracking.ElapsedFormatted;
        _clock.Start();
        ShowSection();
        var screenshots = (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<MelbeNor.UI.Screenshot.ScreenshotViewModel>();
        if (screenshots is not null) screenshots.OpenAnnotation += OpenAnnotation;
    }

    /// <summary>Opens a capture in the annotation editor, with the Screenshot section behind it.</summary>
    private void OpenAnnotation(MelbeNor.Capture.CaptureRecord record)
    {
        ViewModel.ActiveSection = "screenshot";
        MelbeNor.UI.Annotation.AnnotationEditorWindow.OpenCapture(record);
    }

    internal MainWindowViewModel ViewModel { get; }

    /// <summary>Shows the window, restored and in front.</summary>
    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>A short message over the section, green for success, red otherwise.</summary>
    public void ShowToast(string message, int durationMs, bool success)
    {
        ToastText.Text = message;
        Toast.Background = (Brush)FindResource(success ? "GreenBrush" : "RedBrush");
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(500, durationMs));
        _toastTimer.Start();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A singleton: hide rather than close. The app's own shutdown closes it regardless.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    /// <summary>
    /// Logged out, a section other than About shows its placeholder, or the login screen once it is
    /// asked for; logged in, the section's own page.
    /// </summary>
    private void ShowSection()
    {
        var section = ViewModel.ActiveSection;
        string key;
        if (!_auth.IsLoggedIn && ViewModel.IsLoginShown) key = "login";
        else if (!_auth.IsLoggedIn && section != "about") key = "placeholder";
        else key = section;

        if (!_views.TryGetValue(key, out var view))
        {
            try
            {
                view = CreateSectionView(key);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not open the {Section} section", key);
                view = new System.Windows.Controls.TextBlock { Text = "This section could not be opened.", Margin = new Thickness(24) };
            }
            _views[key] = view;
        }
        if (view is FeaturePlaceholderView placeholder) placeholder.DataContext = "placeholder:" + section;
        SectionHost.Content = view;
    }

    private static UIElement CreateSectionView(string key) => key switch
    {
        "placeholder" => new FeaturePlaceholderView(),
        "login" => new LoginView(),
        "settings" => new Settings2.SettingsView(),
        "about" => new About.AboutView(),
        "screenshot" => new MelbeNor.UI.Screenshot.ScreenshotView(),
        "sop" => new MelbeNor.UI.Sop.SopView(),
        "record" => new MelbeNor.UI.Record.RecordView(),
        "report" => new UI.Report.DailyReportView(),
        "drawings" => new UI.Drawings.DrawingsView(),
        _ => new System.Windows.Controls.TextBlock { Text = key, Margin = new Thickness(24) },
    };
}
