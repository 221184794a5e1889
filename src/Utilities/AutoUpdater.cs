using System.Threading;
using Microsoft.Extensions.Logging;
using Velopack;
using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.Utilities;

/// <summary>
/// Checks for app updates via Velopack and applies them on demand.
///
/// The released build calls <see cref="CheckAsync"/> on a 24h timer to discover new
/// versions and display a banner. Clicking "Install &amp; Restart" downloads the update,
/// installs it in place and restarts the app.
///
/// When the update manager can't be created (not running in a Velopack context),
/// update checks are disabled instead of crashing.
/// </summary>
internal sealed class AutoUpdater : System.IDisposable
{
	private readonly ILogger<AutoUpdater> _logger;
	private readonly IOdooApiClient? _api;
	private readonly Persistence.ISettingsStore? _settings;
	private readonly string? _overrideUrl;
	/// <summary>
	/// Builds an UpdateManager for a feed URL, or returns null where updates aren't supported.
	/// Tests can pass their own factory here.
	/// </summary>
	private readonly System.Func<string, UpdateManager?> _createManager;
	private readonly System.Threading.Timer _timer;
	private readonly object _gate = new();
	/// <summary>
	/// Null means checks are off for the current feed. Other methods copy it to a local once,
	/// because UseFeed can replace it at any time.
	/// </summary>
	private UpdateManager? _manager;
	private string _feedUrl;
	/// <summary>
	/// Belongs to the feed that found it. UseFeed clears it so an update from another channel is
	/// never installed.
	/// </summary>
	private UpdateInfo? _pendingUpdate;

	/// <summary>The channel last resolved from the server — Preview shows the beta chip.</summary>
	internal UpdateChannelState ChannelState { get; private set; } = UpdateChannelState.Default;

	/// <summary>Fires once when the subscribed channel changes, so the toolbar chip can
	/// appear/disappear without the owner restarting the checker.</summary>
	internal event System.Action<UpdateChannelState>? ChannelChanged;

	internal AutoUpdater(
		ILogger<AutoUpdater> logger,
		IOdooApiClient? api = null,
		Persistence.ISettingsStore? settings = null,
		System.Func<string, UpdateManager?>? createManager = null,
		bool startTimer = true)
	{
		_logger = logger;
		_api = api;
		_settings = settings;
		// Read once. The override then applies to every channel the app follows.
		_overrideUrl = System.Environment.GetEnvironmentVariable("CALDAFEN_UPDATE_URL");
		_createManager = createManager ?? CreateVelopackManager;
		// Until the server's channel resolves, follow the stable feed.
		UseFeed(UpdateChannels.FeedUrl(UpdateChannel.Stable, _overrideUrl));
		// A changed connection can change the channel. The refresh runs unawaited, so its failures
		// are only logged.
		if (_settings != null)
			_settings.ConnectionChanged += () => _ = RefreshChannelSafeAsync();

		// The first check runs 30 s after start, then every 24 h. When startTimer is false the due
		// time is infinite, so the timer never fires and checks run only on demand.
		_timer = new System.Threading.Timer(_ => CheckAsync(), null,
			startTimer ? System.TimeSpan.FromSeconds(30) : System.Threading.Timeout.InfiniteTimeSpan,
			System.TimeSpan.FromHours(24));
	}

	/// <summary>The feed URL the current channel follows.</summary>
	internal string FeedUrl => _feedUrl;

	private UpdateManager? CreateVelopackManager(string url)
	{
		try
		{
			return new UpdateManager(new Velopack.Sources.SimpleWebSource(url));
		}
		catch (System.Exception)
		{
			_logger.LogDebug("AutoUpdater: not running in a Velopack context; update checks disabled.");
			return null;
		}
	}

	private void UseFeed(string url)
	{
		lock (_gate)
		{
			// Same URL with a live manager keeps both the manager and the pending update. If the
			// manager is null, creating it is tried again.
			if (_feedUrl == url && _manager != null) return;
			_feedUrl = url;
			_manager = _createManager(url);
			// A found update applies only to the old feed.
			_pendingUpdate = null;
		}
	}

	/// <summary>
	/// Asks the server which channel this app should follow, then points the feed at
	/// the matching release feed.
	/// </summary>
	internal async System.Threading.Tasks.Task<UpdateChannelState> RefreshChannelAsync(CancellationToken ct = default)
	{
		var pref = _settings?.GetString("update_channel", null);
		// Without a configured API there is no server to ask, so the default state is used.
		var state = _api is { IsConfigured: true }
			? await UpdateChannels.LookupAsync(_api.GetUpdateChannelAsync, pref, ct)
			: UpdateChannelState.Default;
		// Applied even for the default state, so the feed falls back when the server can't be
		// asked.
		ApplyChannel(state);
		return state;
	}

	private async System.Threading.Tasks.Task RefreshChannelSafeAsync()
	{
		try { await RefreshChannelAsync(); }
		catch (System.Exception ex) { _logger.LogDebug(ex, "AutoUpdater: channel refresh failed"); }
	}

	/// <summary>
	/// Subscribes to the chosen channel and re-resolves the feed. The choice is per station
	/// (it lives in this machine's settings); the server decides whether the choice is
	/// honoured.
	/// </summary>
	internal System.Threading.Tasks.Task<UpdateChannelState> SetChannelAsync(UpdateChannel channel, CancellationToken ct = default)
	{
		_settings?.Set("update_channel", channel == UpdateChannel.Preview ? "preview" : "stable");
		return RefreshChannelAsync(ct);
	}

	private void ApplyChannel(UpdateChannelState state)
	{
		// A dev override keeps its value across channel changes.
		UseFeed(UpdateChannels.FeedUrl(state.Channel, _overrideUrl));
		// The feed is rebound above on every call. The event fires only when the state differs
		// from the last one.
		if (state == ChannelState) return;

		ChannelState = state;
		_logger.LogInformation("AutoUpdater: following the {Channel} channel", UpdateChannels.Label(state.Channel));
		ChannelChanged?.Invoke(state);
	}

	/// <summary>
	/// The timer callback can't await, so this is async void. Every exception must be caught here
	/// or it escapes onto the thread pool.
	/// </summary>
	private async void CheckAsync()
	{
		try
		{
			// The channel is resolved first so the check hits the current feed. If this throws,
			// the whole check is skipped until the next tick.
			await RefreshChannelAsync();
			var manager = _manager;
			if (manager == null) return;

			var update = await manager.CheckForUpdatesAsync();
			if (update == null) return; // no update available

			_pendingUpdate = update;
			var version = update.TargetFullRelease.Version?.ToString() ?? "new version";

			// WPF controls may only be touched on the UI thread. Invoke blocks this thread until
			// the banner is built.
			System.Windows.Application.Current.Dispatcher.Invoke(() => ShowUpdateBanner(version));
		}
		catch (System.Exception ex)
		{
			_logger.LogDebug(ex, "AutoUpdater check failed — will retry in 24h");
		}
	}

	/// <summary>
	/// Checks for a release right now and reports whether one was found, the app is
	/// already up to date, checks aren't supported, or the check failed.
	/// </summary>
	internal async System.Threading.Tasks.Task<UpdateCheckResult> CheckNowAsync()
	{
		await RefreshChannelAsync();
		var manager = _manager;
		// A build that Velopack didn't install (a dev or copied build) can't check: its
		// CheckForUpdatesAsync throws NotInstalledException.
		if (manager == null || !manager.IsInstalled) return new UpdateCheckResult(UpdateCheckStatus.NotSupported, null);

		try
		{
			var update = await manager.CheckForUpdatesAsync();
			if (update == null) return new UpdateCheckResult(UpdateCheckStatus.UpToDate, null);

			_pendingUpdate = update;
			var version = update.TargetFullRelease.Version?.ToString() ?? "new version";
			System.Windows.Application.Current.Dispatcher.Invoke(() => ShowUpdateBanner(version));
			return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, version);
		}
		catch (System.Exception ex)
		{
			_logger.LogWarning(ex, "On-demand update check failed");
			return new UpdateCheckResult(UpdateCheckStatus.Failed, null);
		}
	}

	/// <summary>
	/// Outcome of a manual check, so the caller can present "up to date", "update found"
	/// and "couldn't check" differently.
	/// </summary>
	internal enum UpdateCheckStatus
	{
		NotSupported,   // no Velopack manager bound, or not an installed build
		UpToDate,       // checked successfully, already on the latest
		UpdateAvailable,// newer build is published
		Failed,         // the check threw
	}

	internal readonly record struct UpdateCheckResult(UpdateCheckStatus Status, string? Version);

	// ── Banner UI ──────────────────────────────────────────────────────

	private void ShowUpdateBanner(string version)
	{
		// The MainWindow from the app's services comes first, then Application.MainWindow.
		var host = (System.Windows.Application.Current as App.CaldafenApp)
			?.GetService<UI.Main.MainWindow>()
			?? System.Windows.Application.Current.MainWindow;
		if (host == null) return;

		// The banner goes into the window's named host panel; without one there's nowhere to show it.
		if (host.FindName("UpdateBannerHost") is not System.Windows.Controls.Panel bannerHost) return;

		var banner = new System.Windows.Controls.Border
		{
			Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFD, 0x57, 0x1D)),
			Padding = new System.Windows.Thickness(12, 6, 12, 6),
			HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
		};

		var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

		panel.Children.Add(new System.Windows.Controls.TextBlock
		{
			Text = $"Update available — v{version}",
			Foreground = System.Windows.Media.Brushes.White,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
			Margin = new System.Windows.Thickness(0, 0, 12, 0),
		});

		var updateBtn = new System.Windows.Controls.Button
		{
			Content = "Install & Restart",
			Padding = new System.Windows.Thickness(10, 3, 10, 3),
			Cursor = System.Windows.Input.Cursors.Hand,
		};
		updateBtn.Click += async (_, _) => await ApplyUpdateAsync();
		panel.Children.Add(updateBtn);

		var dismissBtn = new System.Windows.Controls.Button
		{
			Content = "✕",
			Padding = new System.Windows.Thickness(6, 3, 6, 3),
			Margin = new System.Windows.Thickness(8, 0, 0, 0),
			Background = System.Windows.Media.Brushes.Transparent,
			BorderThickness = new System.Windows.Thickness(0),
			Foreground = System.Windows.Media.Brushes.White,
			Cursor = System.Windows.Input.Cursors.Hand,
		};
		// Only the banner is removed. The pending update stays, so Install still works after a
		// later check shows the banner again.
		dismissBtn.Click += (_, _) => bannerHost.Children.Clear();
		panel.Children.Add(dismissBtn);

		banner.Child = panel;

		// Cleared first so repeated checks replace the banner instead of stacking them.
		bannerHost.Children.Clear();
		bannerHost.Children.Add(banner);
	}

	private async System.Threading.Tasks.Task ApplyUpdateAsync()
	{
		var manager = _manager;
		// If the feed changed after the banner appeared, pending is null and the click does
		// nothing.
		var pending = _pendingUpdate;
		if (pending == null || manager == null) return;

		try
		{
			await manager.DownloadUpdatesAsync(pending);
			// On success this exits the process to install, so nothing after it should be expected
			// to run.
			manager.ApplyUpdatesAndRestart(pending);
		}
		catch (System.Exception ex)
		{
			_logger.LogError(ex, "AutoUpdater apply failed");
			System.Windows.MessageBox.Show(
				$"{UserFacingError.Describe(ex, "Couldn't install the update")}\n\nDownload the latest version from Caldafen.",
				"Update Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Only stops future ticks. A check already running finishes.
	/// </summary>
	public void Dispose() => _timer.Dispose();
}
