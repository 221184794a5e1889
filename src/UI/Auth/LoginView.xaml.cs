using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.App;
using MelbeNor.Core.Auth;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.UI.Settings2;
using MelbeNor.Utilities;

namespace MelbeNor.UI.Auth;

/// <summary>
/// The login screen: enter the server URL and sign in. It also offers the
/// update checker and an issue-report link.
/// </summary>
public partial class LoginView : System.Windows.Controls.UserControl
{
    private readonly LoginViewModel? _vm;

    public LoginView()
    {
        InitializeComponent();
        // Without the running app instance (for example in the designer) no view model is created
        // and _vm stays null.
        if (System.Windows.Application.Current is not CaldafenApp app)
        {
            return; // designer
        }

        _vm = new LoginViewModel(
            app.GetRequiredService<CaldafenAuthService>(),
            app.GetRequiredService<AuthSession>(),
            app.GetRequiredService<ISettingsStore>(),
            app.GetService<AutoUpdater>());
        DataContext = _vm;
        // Hooks the auth and session events while the view shows and unhooks them when it leaves,
        // so the shared services don't keep this view model alive. MainWindow shows the same view
        // again later, so Loaded hooks them again.
        Loaded += (_, _) => _vm.Attach();
        Unloaded += (_, _) => _vm.Detach();
    }

    private void ServerUrlBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled keeps it from also reaching other handlers after the login
            // starts.
            e.Handled = true;
            _vm?.LoginCommand.Execute(null);
        }
    }

    /// <summary>
    /// Opens the Caldafen issue form — the URL box as typed, or, when the box
    /// is empty, an ask-for-it dialog (the form lives on the company's own
    /// <c>/support/report</c> page, so there is nothing to default to).
    /// </summary>
    private void ReportIssue_Click(object sender, RoutedEventArgs e)
    {
        // The typed address wins; the dialog is only shown when it yields no usable URL.
        var url = LoginViewModel.ReportIssueUrl(_vm?.ServerUrl) ?? AskForReportUrl();
        if (url is null)
        {
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the default browser; without it Process.Start would
            // try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No browser registered — nothing sensible to do from the login screen.
        }
    }

    /// <summary>
    /// Small modal asking for the Caldafen address. Returns a complete
    /// <c>…/support/report?platform=windows</c> URL, or <c>null</c> on cancel.
    /// </summary>
    private string? AskForReportUrl()
    {
        string? result = null;
        var box = new System.Windows.Controls.TextBox { Style = (Style)FindResource("FxTextBoxStyle"), MinWidth = 320 };
        var error = new TextBlock
        {
            Foreground = (System.Windows.Media.Brush)FindResource("RedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        var dialog = new Window
        {
            Title = "Report an Issue",
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush"),
        };
        var ok = new System.Windows.Controls.Button
        {
            Content = "Open",
            IsDefault = true,
            Style = (Style)FindResource("FxButtonPrimaryStyle"),
            Margin = new Thickness(8, 0, 0, 0),
        };
        var cancel = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            IsCancel = true,
            Style = (Style)FindResource("FxButtonStyle"),
        };
        // The dialog closes only on a valid address; an invalid one shows the inline error and
        // leaves it open.
        ok.Click += (_, _) =>
        {
            result = LoginViewModel.ReportIssueUrl(box.Text);
            if (result is null)
            {
                error.Text = "Enter a valid address, e.g. https://your-instance.caldafen.com";
                error.Visibility = Visibility.Visible;
                return;
            }
            // Setting DialogResult closes the modal and makes ShowDialog return true.
            dialog.DialogResult = true;
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock
                {
                    Text = "Enter your Caldafen address to open its issue form.",
                    Foreground = (System.Windows.Media.Brush)FindResource("InkSoftBrush"),
                    Margin = new Thickness(0, 0, 0, 10),
                },
                box,
                error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { cancel, ok },
                },
            },
        };
        // Focus is requested before ShowDialog so the caret is ready when the box appears.
        box.Focus();
        // Cancel, Escape or closing the window all return null, even if an earlier Open attempt
        // set result.
        return dialog.ShowDialog() == true ? result : null;
    }
}

/// <summary>The login panel's state: server URL, the waiting status, errors, and the links.</summary>
internal sealed partial class LoginViewModel : ObservableObject
{
    private readonly CaldafenAuthService _auth;
    private readonly AuthSession _session;
    private readonly AutoUpdater? _updater;

    [ObservableProperty]
    private string _serverUrl;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isAuthorizing;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _updateStatus;

    public string Version => $"Version {SettingsView.GetVersion()}";

    public LoginViewModel(CaldafenAuthService auth, AuthSession session, ISettingsStore settings, AutoUpdater? updater)
    {
        _auth = auth;
        _session = session;
        _updater = updater;
        // A missing stored server URL starts as an empty box rather than null.
        _serverUrl = settings.ServerUrl ?? string.Empty;
        // Initial values are copied from the services so a view opened mid-login shows the current
        // state before any event fires.
        _message = session.Message;
        _isAuthorizing = auth.IsAuthorizing;
        _errorMessage = auth.LastError;
    }

    /// <summary>Hooks the events, once, and catches up on what changed while unhooked.</summary>
    public void Attach()
    {
        Detach();
        Message = _session.Message;
        IsAuthorizing = _auth.IsAuthorizing;
        ErrorMessage = _auth.LastError;
        _auth.StateChanged += OnAuthStateChanged;
        _session.LoginRequired += OnLoginRequired;
    }

    /// <summary>Unhooks events — for when the view goes away while an authorize may still be open.</summary>
    public void Detach()
    {
        _auth.StateChanged -= OnAuthStateChanged;
        _session.LoginRequired -= OnLoginRequired;
    }

    /// <summary>
    /// The session may raise this off the UI thread, so the update is marshalled to the dispatcher.
    /// </summary>
    private void OnLoginRequired()
    {
        Application.Current?.Dispatcher.Invoke(() => Message = _session.Message);
    }

    private void OnAuthStateChanged()
    {
        // Invoke runs synchronously on the UI thread; bound properties must only change there.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            IsAuthorizing = _auth.IsAuthorizing;
            ErrorMessage = _auth.LastError;
        });
    }

    [RelayCommand]
    private void Login()
    {
        // Whitespace-only input is rejected here, so BeginLogin never receives a blank address.
        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            ErrorMessage = "Enter a server URL first.";
            return;
        }
        _auth.BeginLogin(ServerUrl);
    }

    [RelayCommand]
    private void Cancel() => _auth.CancelLogin();

    /// <summary>
    /// Click the updater for an on-demand check. The login panel has no shell
    /// toolbar, so the result is reported inline.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (_updater is null)
        {
            UpdateStatus = "In-app updates aren't available in this build.";
            return;
        }

        UpdateStatus = "Checking for updates…";
        // The status reads "Checking…" until this completes; any status not listed below counts as
        // up to date.
        var result = await _updater.CheckNowAsync();
        UpdateStatus = result.Status switch
        {
            AutoUpdater.UpdateCheckStatus.UpdateAvailable =>
                $"Update available — v{result.Version}. Use the banner at the top to install.",
            AutoUpdater.UpdateCheckStatus.NotSupported =>
                "This install can't update itself. Download the latest from app.caldafen.com/downloads.",
            AutoUpdater.UpdateCheckStatus.Failed =>
                "Couldn't check for updates. Check your connection and try again.",
            _ => "You are on the latest version",
        };
    }

    [RelayCommand]
    private void OpenLink(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No browser registered — nothing sensible to do from the login screen.
        }
    }

    /// <summary>
    /// The issue-form URL for the server the user is signing into:
    /// <c>&lt;normalized server&gt;/support/report?platform=windows</c>.
    /// <c>null</c> when the box holds nothing usable as a server, so the
    /// caller can ask instead.
    /// </summary>
    public static string? ReportIssueUrl(string? server)
    {
        // A null server is treated as empty, which normalizes to nothing and returns null.
        var normalized = OdooApiClient.NormalizeServerUrl(server ?? string.Empty);
        if (normalized.Length == 0
            || !Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            || uri.Host.Length == 0)
        {
            return null;
        }
        return normalized + "/support/report?platform=windows";
    }
}
