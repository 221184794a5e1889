/*
 * Runs the app's notification-area presence and connects its secondary integrations when the host
 * starts. StartAsync does all setup inside one synchronous dispatcher call: a terms gate that can
 * shut the app down, native-messaging and shell registration, the IPC bridge handlers, auth
 * wiring, the tray icon with its themed flyout, a one-second tooltip timer, quick-access toolbar
 * callbacks, global hotkeys and scheduled captures. Requests from the browser extension, hotkeys,
 * the toolbar and the flyout all end in ShowMainWindow, which picks a section of the single main
 * window and activates it, and most capture paths pass EnsureLoggedIn first. StopAsync and Dispose
 * tear down the timer and the icon; StopAsync nulls the icon field so a later Dispose skips it.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using MelbeNor.App;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Core.Terms;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using MelbeNor.UI.Screenshot;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.UI.Main;
using MelbeNor.UI.Overlays;
using MelbeNor.Utilities;
using Microsoft.Extensions.DependencyInjection;
using MelbeNor.Recording;
using MelbeNor.Capture;
using System.Text.Json;

namespace MelbeNor.UI.Tray;

/// <summary>
/// Manages the Windows system tray icon via NotifyIcon, as well as the
/// secondary services that follow the app lifecycle — IPC bridge,
/// quick access toolbar, scheduled captures.
///
/// The tray tooltip shows the live tracking timer, and every popover
/// lives in a single MainWindow.
/// </summary>
internal sealed class TrayHostedService : IHostedService, IDisposable
{
    /// <summary>
    /// Shared timer state read for the tooltip; only a change to its IsTracking property triggers
    /// an immediate tooltip refresh, and the elapsed text is picked up by the one-second timer.
    /// </summary>
    private readonly TrackingState _state;
    private readonly IOdooApiClient _api;
    private readonly TimeTrackingController _controller;
    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly SyncEngine _syncEngine;
    private readonly NativeMessagingRegistrar _nmRegistrar;
    private readonly ExtensionConnectionMonitor _extensionMonitor;
    private readonly TermsService _terms;
    private readonly GuiNmBridge _bridge;
    private readonly ITourLocalStore _tourStore;
    /// <summary>
    /// The single main window that every entry point surfaces through ShowMainWindow, and the
    /// window the global hotkeys attach to.
    /// </summary>
    private readonly MainWindow _mainWindow;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<TrayHostedService> _logger;
    private readonly CaldafenAuthService _authService;
    private readonly SpeechCaptionService _speech;
    private readonly ScheduledCaptureService _scheduledCapture;
    private readonly AutoUpdater _autoUpdater;
    private readonly MenuBarViewModel _menuBarViewModel;
    /// <summary>
    /// Its IsRecording flag takes precedence over the tracking timer in the tooltip text.
    /// </summary>
    private readonly TourRecordingController _tourRecording;
    private readonly AuthSession _auth;
    private readonly AvatarService _avatar;
    /// <summary>
    /// Created in StartAsync on the UI thread; null before start and after StopAsync, so every user
    /// of it checks for null first.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Drives the per-second tooltip refresh so the elapsed time shown keeps counting while
    /// tracking.
    /// </summary>
    private DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Set once the composer's saved event has a handler, so repeated composer opens don't add
    /// duplicate handlers that would push the same save to the extension several times.
    /// </summary>
    private bool _tourSavedHooked;

    // Custom themed flyout shown from the tray icon.
    private Popup? _trayPopup;
    /// <summary>
    /// Content of _trayPopup, built once in BuildTrayPopover and reused; ToggleTrayFlyout measures
    /// it to place the popup.
    /// </summary>
    private MenuBarPopover? _trayPopover;

    /// <summary>
    /// Only stores dependencies; nothing is started or shown until StartAsync runs.
    /// </summary>
    public TrayHostedService(
        TrackingState state,
        IOdooApiClient api,
        TimeTrackingController controller,
        ISettingsStore settings,
        ICredentialStore credentials,
        SyncEngine syncEngine,
        NativeMessagingRegistrar nmRegistrar,
        ExtensionConnectionMonitor extensionMonitor,
        TermsService terms,
        GuiNmBridge bridge,
        ITourLocalStore tourStore,
        MainWindow mainWindow,
        ILoggerFactory loggerFactory,
        CaldafenAuthService authService,
        SpeechCaptionService speech,
        ScheduledCaptureService scheduledCapture,
        AutoUpdater autoUpdater,
        MenuBarViewModel menuBarViewModel,
        TourRecordingController tourRecording,
        AuthSession auth,
        AvatarService avatar,
        ILogger<TrayHostedService> logger)
    {
        _state = state;
        _api = api;
        _controller = controller;
        _settings = settings;
        _credentials = credentials;
        _syncEngine = syncEngine;
        _nmRegistrar = nmRegistrar;
        _extensionMonitor = extensionMonitor;
        _terms = terms;
        _bridge = bridge;
        _tourStore = tourStore;
        _mainWindow = mainWindow;
        _loggerFactory = loggerFactory;
        _authService = authService;
        _speech = speech;
        _scheduledCapture = scheduledCapture;
        _autoUpdater = autoUpdater;
        _menuBarViewModel = menuBarViewModel;
        _tourRecording = tourRecording;
        _auth = auth;
        _avatar = avatar;
        _logger = logger;
    }

    /// <summary>
    /// Returns as soon as setup is done; the host does not wait on the extension prompt, which runs
    /// as a discarded task.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Tray icon + IPC + Quick Access Toolbar live on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // First-run: gate on Terms & Conditions before touching any
            // integrations (native messaging host, IPC, toolbar). Shown at
            // startup, not at first capture.
            if (_terms.NeedsAcceptance)
            {
                // The dialog is modal, so setup blocks here until the user answers; Accepted is
                // read after it closes.
                var terms = new MelbeNor.UI.Terms.TermsWindow();
                terms.ShowDialog();
                if (!terms.Accepted)
                {
                    _logger.LogInformation("Terms & Conditions declined — shutting down");
                    Application.Current.Shutdown();
                    // Returning leaves the whole dispatcher lambda, so none of the integrations
                    // below are registered for a declined run.
                    return;
                }

                // Recorded only after an explicit accept, so a declined or closed dialog asks
                // again on the next launch.
                _terms.RecordAcceptance();
            }
            else
            {
                // Started without awaiting, so a user who already accepted is never held up by it.
                _terms.SyncIfNeededAsync();
            }

            // Idempotent — refreshes the native-messaging host manifests if
            // needed.
            _nmRegistrar.InstallIfNeeded(force: false);

            // Register the deep-link scheme (HKCU, no elevation) so logging
            // in sends the user back into the app automatically.
            App.UriSchemeRegistrar.EnsureRegistered(_logger);
            // Register handling for .selvafen / .foxtour so Explorer opens them
            // in this app (annotation editor / playback composer).
            App.FileAssociationRegistrar.EnsureRegistered(_logger);

            // Kick off the per-user IPC bridge so the browser extension's
            // native messaging shim can reach this process.
            _bridge.StartListening();
            // Handlers are registered right after listening starts; all of them are defined in
            // WireUpBridgeHandlers.
            WireUpBridgeHandlers();

            // Hook up the sign-in flow: login prompts, pending file opens,
            // auth changes.
            WireAuth();

            // Start the server sync so timer changes made elsewhere (e.g. in
            // the browser) reach this window.
            _controller.StartServerSync();

            // Create notification-area icon with a real .ico when available,
            // plus the "Caldafen Desktop" tooltip so the user knows where it is.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "caldafen.ico");
            // Falls back to the stock application icon when the .ico is missing next to the
            // executable; visibility follows the general.menuBarIcon setting, which defaults to
            // true.
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "Caldafen Desktop",
                Visible = _settings.GetBool("general.menuBarIcon", true),
                Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application
            };
            // Runs for every setting change; the key filter makes all other keys no-ops, and
            // Invoke keeps the icon and window changes on the UI thread whichever thread raises
            // the event.
            _settings.SettingChanged += key =>
            {
                if (key != "general.menuBarIcon") return;
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (_trayIcon is null) return;
                    var visible = _settings.GetBool("general.menuBarIcon", true);
                    _trayIcon.Visible = visible;
                    // Turning the icon off opens the main window, since without the icon there is
                    // no other way back into the app.
                    if (!visible) ShowMainWindow();
                });
            };
            _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
            // Left/right click → themed flyout anchored to the tray icon (like
            // the menu-bar popover). No native Win32 menu.
            _trayIcon.MouseClick += (_, e) =>
            {
                // Both buttons call the toggle with no argument, so a click opens the flyout when
                // it is closed and closes it when it is open.
                if (e.Button == System.Windows.Forms.MouseButtons.Left || e.Button == System.Windows.Forms.MouseButtons.Right)
                    Application.Current.Dispatcher.Invoke(() => ToggleTrayFlyout());
            };
            // Built once here; its handlers reach the same ShowMainWindow and login gate as every
            // other entry point.
            BuildTrayPopover();

            // The icon doesn't change with timer state; only the tooltip
            // text does.
            _state.PropertyChanged += OnStateChanged;

            // Each tick rebuilds the tooltip text from the current recording and tracking state,
            // so the elapsed time advances once per second; while neither is active the text stays
            // at the plain title.
            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _elapsedTimer.Tick += (_, _) => UpdateTrayTooltip();
            _elapsedTimer.Start();

            // Signed-out users see the window right away so they can log in; with no tray icon
            // the window is the only way in.
            if (!_auth.IsLoggedIn || !_trayIcon.Visible)
                ShowMainWindow();
            // Both resolve their services from the application object and return without wiring
            // anything if it is not the expected app type.
            WireQuickAccessToolbar();
            WireHotkeys();

            // Start enabled scheduled captures.
            _scheduledCapture.Start();
        });

        // After the tray is up, ask before walking the user through the Chrome
        // extension install. Off-thread; the prompt itself runs on the UI
        // thread inside.
        _ = MaybePromptExtensionInstallAsync(cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// First-run only: a few seconds after launch, if no extension is connected
    /// yet, ask whether to open the Chrome Web Store listing. Once shown —
    /// accepted or dismissed — it's never asked again.
    /// </summary>
    private async Task MaybePromptExtensionInstallAsync(CancellationToken ct)
    {
        // The flag is stored once per user; once it is set the method ends here before any delay.
        if (_settings.GetBool("extension.installPromptShown", false)) return;

        // Give the extension a moment to connect on its own (Chrome startup races).
        try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
        catch (OperationCanceledException) { return; }

        // Reached only when the ten-second wait finished; a cancelled wait returned above without
        // writing the flag, so the prompt can still appear on a later launch.
        if (_extensionMonitor.IsConnected)
        {
            // Already installed — no dialog needed, just never ask again.
            _settings.Set("extension.installPromptShown", true);
            _settings.Save();
            return;
        }

        // Written and saved before the dialog opens, so the prompt counts as shown even if the app
        // closes while it is up or the user answers No.
        _settings.Set("extension.installPromptShown", true);
        _settings.Save();

        // MessageBox must run on the UI thread, and this method may resume on a worker thread
        // after the delay.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var result = MessageBox.Show(
                "Caldafen Desktop works with a Chrome extension to capture from your browser. " +
                "Install it from the Chrome Web Store and it connects automatically — no setup needed.\n\n" +
                "Install it now?",
                "Install the Caldafen browser extension",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result != MessageBoxResult.Yes) return;

            // Open the listing in the user's preferred compatible browser (a
            // Chromium one — Firefox can't host a Chrome extension).
            var preferred = ChromiumBrowserDetector.PreferredChromium();
            // With no Chromium browser found, the user gets install instructions instead of a
            // link.
            if (preferred is not null) ChromiumBrowserDetector.Open(ExtensionIdentity.WebStoreUrl, preferred);
            else MessageBox.Show(
                "Install Google Chrome (or Brave/Edge) from google.com/chrome, then open " +
                "Settings ▸ Browser extension to add the Caldafen extension.",
                "No compatible browser found", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Holds the single Win32 import used to bring the popup's window to the foreground when it
    /// opens.
    /// </summary>
    private static class TrayNativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(nint hWnd);
    }

    /// <summary>
    /// Each flyout action closes the flyout first and then passes the login gate, so a signed-out
    /// user gets the login instead of the action; the screenshot view model is resolved once here
    /// and captured by the handlers, so a failed lookup turns the screenshot actions into no-ops.
    /// </summary>
    private void BuildTrayPopover()
    {
        var screenshotVm = (Application.Current as MelbeNor.App.CaldafenApp)?
            .GetRequiredService<ScreenshotViewModel>();
        _trayPopover = new MenuBarPopover { DataContext = _menuBarViewModel };
        _trayPopover.OpenApp += (_, _) => { ToggleTrayFlyout(force: false); ShowMainWindow(); };
        // Settings is reached only through EnsureLoggedIn with the Feature reason; when that
        // returns false the window is not shown from here.
        _trayPopover.OpenSettings += (_, _) => { ToggleTrayFlyout(force: false); if (_auth.EnsureLoggedIn(AuthReason.Feature)) ShowMainWindow("settings"); };
        _trayPopover.NewScreenshotFullscreen += async (_, _) =>
        {
            ToggleTrayFlyout(force: false);
            if (!_auth.EnsureLoggedIn(AuthReason.Capture)) return;
            await Task.Delay(180); // let the flyout close first
            screenshotVm?.CaptureFullScreenCommand.Execute(null);
        };
        _trayPopover.NewScreenshotRegion += async (_, _) =>
        {
            ToggleTrayFlyout(force: false);
            if (!_auth.EnsureLoggedIn(AuthReason.Capture)) return;
            await Task.Delay(180);
            screenshotVm?.CaptureRegionCommand.Execute(null); // region drag, as the button does
        };
        _trayPopover.NewRecordingFullscreen += async (_, _) =>
        {
            ToggleTrayFlyout(force: false);
            if (!_auth.EnsureLoggedIn(AuthReason.Capture)) return;
            // Same pause as the screenshot actions, before the window switches to the record
            // section.
            await Task.Delay(180);
            // Pre-select Entire Screen and open the Record tab.
            ShowMainWindow("record");
            // RequestRecord is called after ShowMainWindow has switched to the record section; the
            // string picks the source: "screen" here, "region" below, and "window" from the
            // hotkeys.
            MelbeNor.UI.Record.RecordView.RequestRecord("screen");
        };
        _trayPopover.NewRecordingRegion += async (_, _) =>
        {
            ToggleTrayFlyout(force: false);
            if (!_auth.EnsureLoggedIn(AuthReason.Capture)) return;
            await Task.Delay(180);
            // Pre-select Region Select and open the Record tab.
            ShowMainWindow("record");
            MelbeNor.UI.Record.RecordView.RequestRecord("region");
        };
        // StaysOpen false closes the popup when the user clicks elsewhere, AbsolutePoint makes the
        // offsets set in ToggleTrayFlyout screen coordinates in device-independent units, and WPF
        // only runs PopupAnimation when AllowsTransparency is true.
        _trayPopup = new Popup
        {
            Child = _trayPopover, AllowsTransparency = true,
            Placement = PlacementMode.AbsolutePoint, StaysOpen = false,
            PopupAnimation = PopupAnimation.Fade,
        };
        // Make the first click work (the app isn't foreground).
        _trayPopup.Opened += (_, _) =>
        {
            // The popover only has an HwndSource once the popup is shown, which is why this runs
            // in Opened rather than at build time.
            if (PresentationSource.FromVisual(_trayPopover!) is HwndSource src)
                TrayNativeMethods.SetForegroundWindow(src.Handle);
        };
    }

    /// <summary>Show/hide the themed flyout near the tray icon (bottom-right),
    /// matching the menu-bar popover. force: true=show, false=hide, null=toggle.</summary>
    private void ToggleTrayFlyout(bool? force = null)
    {
        // Does nothing until BuildTrayPopover has run.
        if (_trayPopup is null || _trayPopover is null) return;
        // force resolves to the desired state: null becomes the opposite of IsOpen, false always
        // hides, and true always falls through and repositions even a popup that is already open.
        if (!(force ?? !_trayPopup.IsOpen)) { _trayPopup.IsOpen = false; return; }

        // Forms reports physical pixels, and WorkingArea excludes the taskbar, so its bottom edge
        // sits just above it.
        var wa = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea
                 ?? System.Windows.Forms.Screen.AllScreens[0].WorkingArea;
        var cursor = System.Windows.Forms.Control.MousePosition;
        // dpi holds a scale factor rather than a DPI, read from the screen device context; 144 DPI
        // gives 1.5.
        double dpi;
        using (var gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            dpi = gfx.DpiX / 96.0;

        // Measuring with unlimited space gives the popover's natural size, which is needed before
        // the first open, when DesiredSize is still zero.
        _trayPopover.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _trayPopover.DesiredSize.Width, h = _trayPopover.DesiredSize.Height;
        // anchor near the tray icon (bottom-right), clamped inside the screen
        double x = Math.Min(cursor.X / dpi, wa.Right / dpi - w - 8);
        double y = wa.Bottom / dpi - h - 6;
        _trayPopup.HorizontalOffset = x;
        _trayPopup.VerticalOffset = y;
        _trayPopup.IsOpen = true;
    }

    /// <summary>
    /// Gives the toolbar callbacks that open the matching section and then start the capture or
    /// recording; these callbacks are queued on the UI thread with InvokeAsync, so the toolbar gets
    /// control back at once.
    /// </summary>
    private void WireQuickAccessToolbar()
    {
        var toolbar = (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<QuickAccessToolbar>();
        if (toolbar is null)
        {
            return;
        }
        var screenshotVm = (Application.Current as MelbeNor.App.CaldafenApp)?
            .GetRequiredService<ScreenshotViewModel>();
        toolbar.OnCaptureFullscreen = () => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            ShowMainWindow("screenshot");
            screenshotVm?.CaptureFullScreenCommand.Execute(null);
        });
        toolbar.OnCaptureRegion = () => Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            ShowMainWindow("screenshot");
            // The region capture here goes to the editor through the async method, not through the
            // region command that the flyout and hotkeys use.
            if (screenshotVm is not null) await screenshotVm.CaptureRegionToEditorAsync();
        });
        toolbar.OnCaptureWindow = () => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            ShowMainWindow("screenshot");
            screenshotVm?.CaptureWindowCommand.Execute(null);
        });
        toolbar.OnRecordScreen = () => Application.Current.Dispatcher.InvokeAsync(() => { ShowMainWindow("record"); MelbeNor.UI.Record.RecordView.RequestRecord("screen"); });
        toolbar.OnRecordRegion = () => Application.Current.Dispatcher.InvokeAsync(() => { ShowMainWindow("record"); MelbeNor.UI.Record.RecordView.RequestRecord("region"); });
        // Starts tracking with null for the first two arguments and empty strings for the rest;
        // both tracking callbacks go straight to the controller without a dispatcher hop.
        toolbar.OnStartTracking = () => _controller.StartAsync(null, null, string.Empty, string.Empty);
        toolbar.OnStopTracking = () => _controller.StopAsync();
    }

    /// <summary>
    /// Binds the global shortcuts to the main window and points each at the capture or recording
    /// its name says, behind the login gate. Actions with no such call stay unbound.
    /// </summary>
    private void WireHotkeys()
    {
        // Gated wraps each action so it runs only when EnsureLoggedIn returns true for the Capture
        // reason; the async captures are discarded tasks, so the hotkey returns without waiting
        // for them.
        var app = Application.Current as MelbeNor.App.CaldafenApp;
        var hotkeys = app?.GetRequiredService<MelbeNor.Core.Hotkeys.GlobalHotkeyManager>();
        var screenshotVm = app?.GetRequiredService<ScreenshotViewModel>();
        if (hotkeys is null || screenshotVm is null) return;
        Action Gated(Action action) => () => { if (_auth.EnsureLoggedIn(AuthReason.Capture)) action(); };
        hotkeys.CaptureFullScreen = Gated(() => screenshotVm.CaptureFullScreenCommand.Execute(null));
        hotkeys.CaptureRegion = Gated(() => screenshotVm.CaptureRegionCommand.Execute(null));
        hotkeys.CaptureWindow = Gated(() => screenshotVm.CaptureWindowCommand.Execute(null));
        hotkeys.CapturePreviousArea = Gated(() => _ = screenshotVm.CapturePreviousAreaAsync());
        hotkeys.SelfTimer = Gated(() => _ = screenshotVm.CaptureFullScreenAfterTimerAsync());
        hotkeys.CaptureAreaCopy = Gated(() => _ = screenshotVm.CaptureAreaSilentAsync(true));
        hotkeys.CaptureAreaSave = Gated(() => _ = screenshotVm.CaptureAreaSilentAsync(false));
        hotkeys.ToggleDesktopIcons = Gated(DesktopIcons.Toggle);
        hotkeys.RecordScreen = Gated(() => { ShowMainWindow("record"); MelbeNor.UI.Record.RecordView.RequestRecord("screen"); });
        hotkeys.RecordRegion = Gated(() => { ShowMainWindow("record"); MelbeNor.UI.Record.RecordView.RequestRecord("region"); });
        hotkeys.RecordApp = Gated(() => { ShowMainWindow("record"); MelbeNor.UI.Record.RecordView.RequestRecord("window"); });
        // Stopping a recording is bound without the login gate.
        hotkeys.StopRecording = MelbeNor.UI.Record.RecordView.StopRecording;
        hotkeys.RestoreLastCapture = Gated(screenshotVm.OpenMostRecentCapture);
        // Nothing when no SOP is open in the composer.
        hotkeys.AddScreenshotToSop = () =>
        {
            // The composer check comes first, so with no composer open the login gate is never
            // triggered.
            if (MelbeNor.UI.Sop.SopView.OpenComposer is { } composer && _auth.EnsureLoggedIn(AuthReason.Capture))
                _ = composer.AddScreenshotFromCaptureAsync(MelbeNor.UI.Sop.SopComposerViewModel.CaptureMode.Area);
        };
        // Attached last, after every action has been assigned.
        hotkeys.Attach(_mainWindow);
    }

    /// <summary>
    /// Only IsTracking triggers an immediate refresh; the running elapsed value is left to the
    /// one-second timer.
    /// </summary>
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TrackingState.IsTracking))
            OnTrackingChanged();
    }

    private void OnTrackingChanged()
    {
        // Icon stays the same — only the tooltip text needs to update.
        UpdateTrayTooltip();
    }

    /// <summary>
    /// Recording wins over tracking: while a tour recording runs, the tooltip shows the recording
    /// text even if the timer is also running.
    /// </summary>
    private void UpdateTrayTooltip()
    {
        if (_trayIcon is null) return;
        _trayIcon.Text = _tourRecording.IsRecording
            ? "Caldafen Desktop — recording SOP…"
            : (_state.IsTracking
                ? $"Caldafen Desktop — {_state.ElapsedFormatted}"
                : "Caldafen Desktop");
    }

    /// <summary>
    /// Bridge the auth session to the UI: show the login on LoginRequired,
    /// resume a file open that waited for sign-in, and keep the avatar in sync.
    /// </summary>
    private void WireAuth()
    {
        _auth.LoginRequired += () => Application.Current?.Dispatcher.Invoke(() =>
        {
            // The view model switches to the login screen before the window is shown, so the
            // window comes up on the login rather than on the last section.
            _mainWindow.ViewModel.ShowLogin();
            ShowMainWindow();
        });

        // A saved movie/annotation was waiting for sign-in; continue the
        // exact same open flow now that the user is in and the window is up.
        _auth.PendingFileReady += path => Application.Current?.Dispatcher
            .InvokeAsync(() => HandleOpenFileAsync(path));

        // Tell the connected extension the session changed, and refresh or
        // clear the avatar.
        _auth.Changed += () =>
        {
            // Runs on every session change, sign-in and sign-out alike; the extension push and the
            // avatar refresh are not awaited.
            _bridge.PushDisconnectAsync();
            if (_auth.IsLoggedIn) _avatar.RefreshAsync();
            else _avatar.Clear();
        };

        // A backend call came back 401 mid-session (API key revoked/rotated):
        // the session is gone, so route the user back through sign-in instead
        // of leaving them in a silently broken app.
        _api.AuthRejected += () => Application.Current?.Dispatcher
            .Invoke(_auth.HandleAuthRejected);

        // Covers a session already present when this wiring runs, before this handler was
        // attached.
        if (_auth.IsLoggedIn) _avatar.RefreshAsync();
    }

    private void WireUpBridgeHandlers()
    {
        // The credentials callback returns the ready JSON string built by BuildConnectionResponse.
        _bridge.OnRequestCredentials(BuildConnectionResponse);
        // Heartbeat from a connected browser extension → feeds the extension
        // connection monitor.
        _bridge.OnExtensionAlive(origin => _extensionMonitor.RecordHeartbeat(origin));

        // Timer changes from the extension trigger a reconcile; local timer
        // changes are pushed back to the extension.
        _bridge.OnTimerChanged(() => _controller.ReconcileAsync());
        // Local timer changes go to the extension; the push task is not awaited.
        _controller.TimerChanged += () => _bridge.PushTimerChangedAsync();

        // Pen region capture requested by the extension: open the screenshot
        // section and run the region capture into the editor.
        _bridge.OnCaptureRegion(async () =>
        {
            // Awaiting the dispatcher operation yields the lambda's task without awaiting it, so
            // capture errors are caught and logged inside the lambda.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (!_auth.EnsureLoggedIn(AuthReason.Capture)) return;
                try
                {
                    ShowMainWindow("screenshot");
                    var vm = (Application.Current as MelbeNor.App.CaldafenApp)?
                        .GetRequiredService<ScreenshotViewModel>();
                    if (vm is not null) await vm.CaptureRegionToEditorAsync();
                }
                catch (Exception ex) { _logger.LogError(ex, "Pen region capture failed"); }
            });
        });

        // A tour recorded in the browser arrives as a JSON payload: store it
        // locally and open the SOP composer on it.
        _bridge.OnTourExportReady(async payloadJson =>
        {
            _logger.LogInformation("tourExportReady received");
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Uses the source-generated TourJsonContext metadata rather than
                    // reflection-based deserialization.
                    var payload = System.Text.Json.JsonSerializer
                        .Deserialize<TourExportPayload>(payloadJson, TourJsonContext.Default.TourExportPayload);
                    // A payload that deserializes to null is dropped without a message; malformed
                    // JSON throws and is logged below.
                    if (payload is null) return;
                    var meta = await _tourStore.CreateAsync(payload);
                    OpenTourComposer(meta);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to open tour composer");
                }
            });
        });

        // Large-tour path: the extension wrote the frames + files to disk
        // and now announces the folder.
        _bridge.OnTourPushReady(async (pushId, pushPath) =>
        {
            _logger.LogInformation("tourPushReady received: {PushId}", pushId);
            // The login check runs on the UI thread, like every other EnsureLoggedIn call in this
            // class; the ingest itself then continues off the dispatcher.
            if (!Application.Current.Dispatcher.Invoke(
                () => _auth.EnsureLoggedIn(AuthReason.Feature)))
                return;
            try
            {
                // If the import throws, the outer catch logs it and the push folder is left in
                // place; only a successful import reaches the delete.
                var meta = await _tourStore.CreateFromPushDirAsync(pushPath, personalDataCheckPending: true);
                // The tour has been imported, so drop the push folder now
                // rather than leaking it.
                try { if (Directory.Exists(pushPath)) Directory.Delete(pushPath, recursive: true); }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to clean push dir {Path}", pushPath);
                }
                await Application.Current.Dispatcher.InvokeAsync(() => OpenTourComposer(meta));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to ingest streaming push tour");
            }
        });

        // Browser-recorded SOP: the floating toolbar started a recording.
        _bridge.OnTourStart(async (sessionId, odooTabUrl) =>
        {
            if (!Application.Current.Dispatcher.Invoke(
                () => _auth.EnsureLoggedIn(AuthReason.Capture)))
            {
                // Not signed in — release the browser's standby claim and
                // surface the app's login screen instead.
                await _bridge.PushTourCancelAsync();
                return;
            }
            // The tooltip refresh after start, stop and cancel makes the recording text appear or
            // clear at once rather than on the next timer tick.
            await _tourRecording.HandleStartAsync(sessionId, odooTabUrl);
            UpdateTrayTooltip();
        });

        // Browser-recorded SOP: Stop button in the toolbar or popup.
        _bridge.OnTourStop(async () =>
        {
            await _tourRecording.HandleStopAsync();
            UpdateTrayTooltip();
        });

        // Toolbar panel: forget the standby recording (don't save).
        _bridge.OnTourCancel(async () =>
        {
            await _tourRecording.HandleCancelAsync();
            UpdateTrayTooltip();
        });

        // Pause/resume from the browser — keep the native recorder in the
        // same state.
        _bridge.OnTourPauseState(paused => _tourRecording.HandlePauseState(paused));

        // Focus (or open) the composer for a toolbar-launched recording, so
        // the user can label the blocks and hit Save.
        _bridge.OnFocusTourComposer(tourId =>
        {
            // Not awaited, so the bridge callback returns at once.
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (!_auth.EnsureLoggedIn(AuthReason.Feature))
                    return;
                // Only a non-null tourId is looked up, matched against each stored item's
                // OdooTourId; a miss, a failed lookup or a null id all end at the plain SOP
                // section.
                if (tourId is int id)
                {
                    try
                    {
                        var meta = (await _tourStore.ListAllAsync()).FirstOrDefault(m => m.OdooTourId == id);
                        if (meta is not null) { OpenTourComposer(meta); return; }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to resolve tour {TourId} for focus_tour_composer", id);
                    }
                }
                ShowMainWindow("sop");
            });
        });

        // The extension asks whether the native SOP composer view is up
        // right now.
        _bridge.OnQueryComposerState(() =>
            Application.Current.Dispatcher.Invoke(() =>
                _mainWindow.IsVisible && _mainWindow.ViewModel.ActiveSection == "sop"));

        // Inline speech dictation: extension asks for a live mic transcript,
        // we stream partial/final phrases back.
        void DictationPhrase(string text) => _bridge.PushDictationResultAsync(text, isFinal: true);
        // Both handlers forward the text with the matching isFinal value, and the pushes are not
        // awaited.
        void DictationPartial(string text) => _bridge.PushDictationResultAsync(text, isFinal: false);

        _bridge.OnStartDictation(lang =>
        {
            _bridge.PushDictationStartedAsync();   // acknowledge immediately
            // The login check comes after the acknowledgement, so a signed-out user receives a
            // started message followed by not_connected.
            if (!_auth.IsLoggedIn)
            {
                _bridge.PushDictationErrorAsync("not_connected");
                return;
            }
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // Removing before adding keeps exactly one subscription of each handler even
                    // when dictation is started twice without a stop; the local functions capture
                    // only this instance, so each conversion gives an equal delegate that -= can
                    // match.
                    _speech.PhraseRecognized -= DictationPhrase;
                    _speech.PhraseRecognized += DictationPhrase;
                    _speech.PartialRecognized -= DictationPartial;
                    _speech.PartialRecognized += DictationPartial;
                    await _speech.StartAsync(lang);
                    // A service that did not start reports why: online_speech_disabled when
                    // consent is needed, otherwise speech_unavailable.
                    if (!_speech.IsRunning)
                        await _bridge.PushDictationErrorAsync(_speech.NeedsOnlineSpeechConsent ? "online_speech_disabled" : "speech_unavailable");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "start dictation failed");
                    await _bridge.PushDictationErrorAsync("error");
                }
            });
        });

        _bridge.OnStopDictation(() =>
        {
            Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Unsubscribes before stopping, so phrases recognized while stopping are not
                // forwarded.
                _speech.PhraseRecognized -= DictationPhrase;
                _speech.PartialRecognized -= DictationPartial;
                await _speech.StopAsync();
            });
        });

        // Browser auth return: finish the PKCE exchange here so the app
        // window immediately reflects the connected state.
        _bridge.OnAuthCallback(async callbackUri =>
        {
            try
            {
                // Success lands on the screenshot section; a failure still opens the window on its
                // current section, where the user sees the signed-out state.
                await _authService.HandleCallbackAsync(callbackUri);
                _logger.LogInformation("PKCE auth callback handled — user connected");
                Application.Current?.Dispatcher.Invoke(() => ShowMainWindow("screenshot"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auth callback handling failed");
                Application.Current?.Dispatcher.Invoke(() => ShowMainWindow());
            }
        });

        // A key the browser host saw refused signs the tray out as its own refusals do.
        _bridge.OnAuthRejected(() => Application.Current?.Dispatcher.Invoke(_auth.HandleAuthRejected));

        // A connect link, from the extension or a second instance: sign in to that server.
        _bridge.OnConnect(link =>
        {
            // Links without a server are ignored.
            if (ConnectLink.ServerFrom(link) is { } server)
                Application.Current?.Dispatcher.Invoke(() => _authService.BeginLogin(server));
        });

        // Example: "Settings" while signed in opens settings; "settings" while signed out, or any
        // other value such as "sop", opens screenshot.
        _bridge.OnOpenWindow(section =>
        {
            // Settings is gated — a signed-out user can't reach it via the
            // extension. Fall back to the screenshot section, which itself
            // gates a signed-out user to the login screen.
            var target = string.Equals(section, "settings", StringComparison.OrdinalIgnoreCase) && _auth.IsLoggedIn
                ? "settings"
                : "screenshot";
            Application.Current.Dispatcher.Invoke(() => ShowMainWindow(target));
        });

        // .selvafen / .foxtour double-clicked in Explorer (new OS instance) or
        // routed in via IPC from the already-running one.
        _bridge.OnOpenFile(HandleOpenFileAsync);
    }

    /// <summary>
    /// Open a .selvafen annotation in the editor or a .foxtour in the SOP
    /// composer, mirroring the “open from recent list” paths. Requires
    /// sign-in first; the open resumes once the user is signed in.
    /// </summary>
    private async Task HandleOpenFileAsync(string path)
    {
        // This same gate resumes the open through PendingFileReady: when sign-in is needed, the
        // path is handed to EnsureLoggedIn and the method returns, then runs again from the top
        // once the session is ready.
        if (!Application.Current.Dispatcher.Invoke(
                () => _auth.EnsureLoggedIn(AuthReason.OpenFile, path)))
            return;
        try
        {
            // Compared in lower case, so "Guide.FOXTOUR" takes the .foxtour branch; any other
            // extension falls through both branches and does nothing.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".foxtour")
            {
                var fullNew = Path.GetFullPath(path);
                TourLocalMetadata? existing = null;
                // Scans every stored tour and resolves its canonical path, comparing full paths
                // case-insensitively; the first match wins.
                foreach (var m in await _tourStore.ListAllAsync())
                {
                    var canonical = await _tourStore.GetCanonicalFilePathAsync(m.Id);
                    if (canonical is not null &&
                        string.Equals(Path.GetFullPath(canonical), fullNew, StringComparison.OrdinalIgnoreCase))
                    {
                        existing = m;
                        break;
                    }
                }
                // Already managed — open the existing copy. Importing a duplicate
                // would mint new GUIDs and the SOP save would stamp both rows to
                // the same Odoo work-order id (double-link in the picker).
                var meta = existing ?? await _tourStore.ImportFoxTourAsync(path);
                await Application.Current.Dispatcher.InvokeAsync(() => OpenTourComposer(meta));
            }
            else if (ext == ".selvafen")
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var store = (Application.Current as MelbeNor.App.CaldafenApp)?
                        .GetRequiredService<CaptureStore>();
                    var vm = (Application.Current as MelbeNor.App.CaldafenApp)?
                        .GetRequiredService<ScreenshotViewModel>();
                    // An import that returns null, or a missing service, ends without showing the
                    // window.
                    var record = store?.ImportExternalSelvafen(path);
                    if (record is null || vm is null) return;
                    vm.Refresh();
                    ShowMainWindow("screenshot");
                    // Queued at Loaded priority, so the open request runs after the refresh and
                    // section switch have been processed.
                    Application.Current.Dispatcher.BeginInvoke(() => vm.RaiseOpenAnnotation(record),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open file {Path}", path);
            // The dialog text comes from UserFacingError.Describe, with a fallback phrase for the
            // message.
            Application.Current?.Dispatcher.Invoke(() =>
                MessageBox.Show(
                    MelbeNor.Utilities.UserFacingError.Describe(ex, "Couldn't open this file"),
                    "Open file", MessageBoxButton.OK, MessageBoxImage.Error));
        }
    }

    /// <summary>
    /// Surface the SOP section and hand the tour bundle to the native
    /// composer.
    /// </summary>
    private void OpenTourComposer(TourLocalMetadata meta)
    {
        // The section switch runs synchronously before the view model lookup, so the window is up
        // even if the lookup fails.
        ShowMainWindow("sop");

        var sopVm = (Application.Current as MelbeNor.App.CaldafenApp)?
            .GetRequiredService<MelbeNor.UI.Sop.SopViewModel>();
        if (sopVm is null) return;

        if (!_tourSavedHooked)
        {
            // Forwards each composer save to the extension; the push task is not awaited.
            sopVm.TourSavedToOdoo += (tourId, tourName) => _bridge.PushTourSavedAsync(tourId, tourName);
            _tourSavedHooked = true;
        }

        // Dispatch at Loaded priority so the window activation is handled
        // first.
        Application.Current.Dispatcher.BeginInvoke(
            () => sopVm.OpenFromChrome(meta), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Every path into the window goes through here; Invoke lets it be called from any thread, and
    /// a null section keeps the current one.
    /// </summary>
    private void ShowMainWindow(string? section = null)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (section is not null)
            {
                // Set before ShowAndActivate, so the window appears already on the requested
                // section.
                _mainWindow.ViewModel.ActiveSection = section;
            }
            _mainWindow.ShowAndActivate();
        });
    }

    // Answers the extension's credential request with the connection details.
    private string BuildConnectionResponse()
    {
        // Both failure cases return the same minimal reply with connected false, so the extension
        // cannot tell an unconfigured app from a missing key.
        if (!_settings.IsConfigured)
        {
            return "{\"type\":\"connection_response\",\"connected\":false}";
        }
        var apiKey = _credentials.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            return "{\"type\":\"connection_response\",\"connected\":false}";
        }

        // Doubled braces in the interpolated strings emit literal braces, and each value goes
        // through NmJsonHelpers.Q; the result has the shape
        // {"type":"connection_response","connected":true,"server_url":…,"db":…,"api_key":…,"user_name":…}.
        return $"{{\"type\":\"connection_response\",\"connected\":true"
             + $",\"server_url\":{NmJsonHelpers.Q(_settings.ServerUrl)}"
             + $",\"db\":{NmJsonHelpers.Q(_settings.Database)}"
             + $",\"api_key\":{NmJsonHelpers.Q(apiKey)}"
             + $",\"user_name\":{NmJsonHelpers.Q(_settings.ConnectedUserName)}}}";
    }

    /// <summary>
    /// Unlike StopAsync, this runs without the dispatcher and also disposes the auto-updater; after
    /// StopAsync the icon field is null, so only the timer and updater are touched here.
    /// </summary>
    public void Dispose()
    {
        _elapsedTimer?.Stop();
        if (_trayIcon is not null)
        {
            // Hide AND release the tray icon right away so no stale icon
            // stays behind.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        _autoUpdater.Dispose();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Application.Current can be null during shutdown, in which case nothing is stopped here.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // This stop is the counterpart of the Start call at the end of StartAsync.
            _scheduledCapture.Stop();
            _elapsedTimer?.Stop();
            if (_trayIcon is not null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                // Nulling the field makes later tooltip updates and Dispose skip the icon.
                _trayIcon = null;
            }
        });
        return Task.CompletedTask;
    }
}
