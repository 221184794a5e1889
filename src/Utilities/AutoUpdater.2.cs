/*
 * Checks a Velopack feed for newer releases, shows an "Update available" banner in the main
 * window, and installs the update when the user clicks it. The constructor picks the feed address
 * and creates the UpdateManager. If that throws, the manager stays null and every check returns
 * early. A timer runs the background check 30 seconds after construction and then every 24 hours,
 * and CheckNowAsync offers the same check on demand. Both check paths store the found release in
 * _pendingUpdate and build the banner on the UI thread. ApplyUpdateAsync reads _pendingUpdate when
 * the banner's install button is clicked.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace MelbeNor.Utilities;

internal sealed class AutoUpdater : IDisposable
{
    /// <summary>
    /// Feed used whenever the CALDAFEN_UPDATE_URL environment variable is unset.
    /// </summary>
    private const string FallbackUpdateUrl = "https://app.caldafen.example/downloads/feed/windows";

    /// <summary>
    /// Null when construction threw; CheckAsync, CheckNowAsync and ApplyUpdateAsync all test for
    /// this and do nothing.
    /// </summary>
    private readonly UpdateManager? _manager;
    private readonly ILogger<AutoUpdater> _logger;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Written by either check path and read by ApplyUpdateAsync; a later check that finds a
    /// release overwrites it.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    internal AutoUpdater(ILogger<AutoUpdater> logger)
    {
        _logger = logger;

        // Debug/source runs: CALDAFEN_UPDATE_URL points the Velopack feed at a local release folder.
        // Installed builds have no env override and always use the hosted feed.
        var url = Environment.GetEnvironmentVariable("CALDAFEN_UPDATE_URL")
                  ?? FallbackUpdateUrl;

        try
        {
            _manager = new UpdateManager(new SimpleWebSource(url));
        }
        catch (Exception)
        {
            // Not running as a Velopack install; update checks stay disabled
            _logger.LogDebug("AutoUpdater: not running in a Velopack context; update checks disabled.");
        }

        // The callback runs on a thread-pool thread and receives this instance as state, so the
        // lambda stays static and captures nothing.
        _timer = new System.Threading.Timer(
            static state => { var u = (AutoUpdater)state!; u.CheckAsync(); },
            this,
            dueTime: TimeSpan.FromSeconds(30),
            period: TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Declared async void because the timer callback cannot await; every exception is caught
    /// inside, so none escapes onto the thread pool.
    /// </summary>
    private async void CheckAsync()
    {
        if (_manager is null) return;
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            // A null result means the feed has nothing newer, so no banner is shown.
            if (update is null) return;

            _pendingUpdate = update;
            // A release without a version falls back to placeholder text, which the banner still
            // prefixes with "v".
            var version = update.TargetFullRelease.Version?.ToString() ?? "new version";

            // WPF elements must be created on the dispatcher thread; Invoke blocks this
            // continuation until the banner is built.
            System.Windows.Application.Current.Dispatcher.Invoke(() => ShowUpdateBanner(version));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AutoUpdater check failed — will retry in 24h");
        }
    }

    /// <summary>
    /// Unlike the timer path, this reports the outcome to the caller and logs failures at Warning
    /// instead of Debug.
    /// </summary>
    internal async Task<UpdateCheckResult> CheckNowAsync()
    {
        if (_manager is null) return new UpdateCheckResult(UpdateCheckStatus.NotSupported);
        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null) return new UpdateCheckResult(UpdateCheckStatus.UpToDate);

            _pendingUpdate = update;
            var version = update.TargetFullRelease.Version?.ToString() ?? "new version";
            System.Windows.Application.Current.Dispatcher.Invoke(() => ShowUpdateBanner(version));
            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "On-demand update check failed");
            return new UpdateCheckResult(UpdateCheckStatus.Failed);
        }
    }

    internal enum UpdateCheckStatus { NotSupported, UpToDate, UpdateAvailable, Failed }
    /// <summary>
    /// Version is filled only for UpdateAvailable; the other statuses leave it null.
    /// </summary>
    internal readonly record struct UpdateCheckResult(UpdateCheckStatus Status, string? Version = null);

    /// <summary>
    /// Adds the "Update available" bar to the main window's <c>UpdateBannerHost</c> slot.
    /// </summary>
    private void ShowUpdateBanner(string version)
    {
        // Uses the MainWindow from the app's service container when available, otherwise WPF's
        // Application.MainWindow.
        var mainWindow = (System.Windows.Application.Current as App.CaldafenApp)?.GetService<UI.Main.MainWindow>()
                         ?? System.Windows.Application.Current.MainWindow;
        if (mainWindow is null) return;

        // Without a Panel named UpdateBannerHost in the window, no banner is shown and nothing is
        // reported.
        if (mainWindow.FindName("UpdateBannerHost") is not System.Windows.Controls.Panel host) return;

        var border = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(253, 87, 29)),
            Padding = new System.Windows.Thickness(12, 6, 12, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };

        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"Update available — v{version}",
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        });

        var applyButton = new System.Windows.Controls.Button
        {
            Content = "Install & Restart",
            Padding = new System.Windows.Thickness(10, 3, 10, 3),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // ApplyUpdateAsync catches its own failures, so this async handler does not throw into the
        // UI.
        applyButton.Click += async (_, _) => await ApplyUpdateAsync();
        panel.Children.Add(applyButton);

        var dismissButton = new System.Windows.Controls.Button
        {
            Content = "✕",
            Padding = new System.Windows.Thickness(6, 3, 6, 3),
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            Foreground = System.Windows.Media.Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Dismissing removes only the banner; _pendingUpdate is kept, so a later banner can still
        // install it.
        dismissButton.Click += (_, _) => host.Children.Clear();
        panel.Children.Add(dismissButton);

        border.Child = panel;
        // Clearing first makes repeated checks replace the banner instead of stacking copies.
        host.Children.Clear();
        host.Children.Add(border);
    }

    private async Task ApplyUpdateAsync()
    {
        if (_pendingUpdate is null || _manager is null) return;
        try
        {
            await _manager.DownloadUpdatesAsync(_pendingUpdate);
            // Runs only after the download finishes; a failure in either step lands in the catch
            // below.
            _manager.ApplyUpdatesAndRestart(_pendingUpdate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AutoUpdater apply failed");
            System.Windows.MessageBox.Show(
                UserFacingError.Describe(ex, "Couldn't install the update") +
                "\n\nDownload the latest version from Caldafen.",
                "Update Error",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only the timer is released here; the UpdateManager is not disposed.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
