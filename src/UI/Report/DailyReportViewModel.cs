/*
 * A view model for a daily report screen that keeps one sync engine per server and database, and
 * shows the sites and today's report from that engine's local store. Each edit (adding or removing
 * activities and photos, saving, submitting) writes to the store first. RefreshFromStore then
 * rebuilds the Lines and Photos rows, UpdateStatus recomputes the sync text and whether submitting
 * is allowed, and a background sync is usually started. Network changes, the engine's Changed
 * event and a periodic retry timer also start syncs, and their callbacks are moved onto the UI
 * dispatcher. LoadAsync or Refresh must run first, because EnsureEngine is only called from
 * LoadCoreAsync and most other paths return early while _engine is null.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.Dcr;
using MelbeNor.Drawings;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Report;

internal sealed partial class DailyReportViewModel : ObservableObject
{
    private readonly IDcrApi _api;
    private readonly ISettingsStore _settings;
    private readonly INetworkStatus _network;
    private readonly ILogger<DailyReportViewModel> _logger;
    /// <summary>
    /// Every RetryInterval it starts a sync, but only if an engine exists, that engine is not
    /// already syncing, the network is online and the store has something queued.
    /// </summary>
    private readonly DispatcherTimer _retryTimer;
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(60);

    private DcrSyncEngine? _engine;
    /// <summary>
    /// The server key the current engine was built for; a different key makes EnsureEngine replace
    /// the engine.
    /// </summary>
    private string? _engineKey;
    /// <summary>
    /// Set while ReloadSites refills Sites, so OnSelectedSiteChanged still records LastSiteId but
    /// does not start its own LoadDayAsync; LoadCoreAsync loads the day itself after the reload.
    /// </summary>
    private bool _loadingSites;

    /// <summary>
    /// Starts true so the loading view is shown until the first LoadCoreAsync finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowUnavailable), nameof(ShowNoSites), nameof(ShowReport))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowUnavailable), nameof(ShowNoSites), nameof(ShowReport))]
    private bool _isUnavailable;

    /// <summary>
    /// UpdateStatus sets this to one of "offline", "syncing", "problem", "pending" or "synced".
    /// </summary>
    [ObservableProperty]
    private string _syncState = "synced";

    [ObservableProperty]
    private string _syncText = string.Empty;

    [ObservableProperty]
    private string? _statusText;

    /// <summary>
    /// Feeds SubmitCommand's CanExecute; UpdateStatus keeps it false while IsSubmitting is true.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _canSubmit;

    [ObservableProperty]
    private string? _submitHint;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isSubmitting;

    [ObservableProperty]
    private string _noSitesText = "Ask your Caldafen admin to create construction sites.";

    [ObservableProperty]
    private RefSite? _selectedSite;

    [ObservableProperty]
    private LocalDcrDetail? _detail;

    public string TodayDisplay => DateTime.Now.ToString("D", CultureInfo.CurrentCulture);

    /// <summary>
    /// These read Sites.Count and Detail, which raise no change notice for them, so ReloadSites and
    /// OnDetailChanged raise ShowNoSites and ShowReport themselves.
    /// </summary>
    public bool ShowLoading => IsLoading && !IsUnavailable;
    public bool ShowUnavailable => !IsLoading && IsUnavailable;
    public bool ShowNoSites => !IsLoading && !IsUnavailable && Sites.Count == 0;
    public bool ShowReport => !IsLoading && !IsUnavailable && Sites.Count > 0 && Detail is not null;

    /// <summary>
    /// True when no Detail is loaded, so CanAddActivity and ShowSubmit also require a non-null
    /// Detail.
    /// </summary>
    public bool IsDraft => Detail is null || Detail.State == "draft";
    public bool CanAddActivity => Detail is not null && IsDraft;
    public bool HasNoLines => Lines.Count == 0;
    public bool IsSubmitted => Detail is not null && !IsDraft;
    public bool ShowSubmit => Detail is not null && IsDraft;

    /// <summary>Confirmation asked before submitting.</summary>
    public Func<string, bool>? ConfirmSubmit { get; set; }
    /// <summary>
    /// Receives either the message from the engine's submit result or a generic message when
    /// submitting threw.
    /// </summary>
    public event Action<string>? SubmitFailed;

    public ObservableCollection<RefSite> Sites { get; } = new();
    public ObservableCollection<DcrLineRow> Lines { get; } = new();
    public ObservableCollection<DcrPhotoRow> Photos { get; } = new();

    public DailyReportViewModel(
        IDcrApi api,
        ISettingsStore settings,
        INetworkStatus network,
        ILogger<DailyReportViewModel> logger)
    {
        _api = api;
        _settings = settings;
        _network = network;
        _logger = logger;
        // The handler is routed through Dispatch so the status update and sync start run on the UI
        // thread; going online with an engine present starts a sync straight away.
        _network.Changed += online => Dispatch(() =>
        {
            UpdateStatus();
            if (online && _engine is not null)
            {
                _ = SyncAsync();
            }
        });
        _retryTimer = new DispatcherTimer { Interval = RetryInterval };
        _retryTimer.Tick += (_, _) =>
        {
            if (_engine is { IsSyncing: false } && _network.IsOnline && HasPendingWork())
            {
                _ = SyncAsync();
            }
        };
        _retryTimer.Start();
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// the UI thread; otherwise it queues the action and does not wait for it.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _ = dispatcher.InvokeAsync(action);
        }
    }

    /// <summary>
    /// One folder per server key under local application data, so reports for different servers or
    /// databases are stored apart.
    /// </summary>
    internal static string DefaultRoot(string serverUrl, string db) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelbeNor",
        "DailyReports",
        OfflineDrawingStore.ServerKey(serverUrl, db));

    /// <summary>
    /// Returns the cached engine while the server key is unchanged. When the key changes, it
    /// unhooks the old engine's Changed handler, builds a new engine over a store rooted at
    /// DefaultRoot, and clears every displayed site, line, photo and detail, because those belonged
    /// to the previous server.
    /// </summary>
    private DcrSyncEngine EnsureEngine()
    {
        var key = OfflineDrawingStore.ServerKey(_settings.ServerUrl, _settings.Database);
        if (_engine is not null && _engineKey == key)
        {
            return _engine;
        }

        if (_engine is not null)
        {
            _engine.Changed -= OnEngineChanged;
        }

        _engine = new DcrSyncEngine(_api, new DcrStore(DefaultRoot(_settings.ServerUrl, _settings.Database)), _network);
        _engine.Changed += OnEngineChanged;
        _engineKey = key;
        Detail = null;
        SelectedSite = null;
        Sites.Clear();
        Lines.Clear();
        Photos.Clear();
        return _engine;
    }

    private void OnEngineChanged() => Dispatch(RefreshFromStore);

    /// <summary>
    /// True if any of the four pending queues (details, new lines, line updates, photos) holds at
    /// least one item.
    /// </summary>
    private bool HasPendingWork()
    {
        if (_engine is null)
        {
            return false;
        }

        var store = _engine.Store;
        return store.PendingDetails().Count + store.PendingLines().Count
               + store.PendingLineUpdates().Count + store.PendingPhotos().Count > 0;
    }

    /// <summary>
    /// Dereferences _engine without a check, so each caller tests for it first or runs after
    /// EnsureEngine.
    /// </summary>
    private Task SyncAsync(bool refreshRefData = false) => SafeAsync(() => _engine!.SyncAsync(refreshRefData));

    /// <summary>
    /// Swallows and logs any exception, so fire-and-forget calls such as _ = SyncAsync() finish
    /// normally and only set a status message.
    /// </summary>
    private async Task SafeAsync(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daily report: sync failed");
            StatusText = "Something went wrong while sending your report. It is still saved on this computer.";
        }
    }

    public async Task LoadAsync() => await LoadCoreAsync(false);

    [RelayCommand]
    private Task Refresh() => LoadCoreAsync(refreshRefData: true);

    /// <summary>
    /// Syncs first so the site list and the day reflect the server when online, then reads
    /// IsUnavailable, reloads sites and loads today's report. The spinner appears only when no
    /// report is shown yet, so a Refresh keeps the current report visible.
    /// </summary>
    private async Task LoadCoreAsync(bool refreshRefData)
    {
        var engine = EnsureEngine();
        if (Detail is null)
        {
            IsLoading = true;
        }

        // TodayDisplay is recomputed from the clock, so raising it here updates the date after
        // midnight.
        OnPropertyChanged(nameof(TodayDisplay));
        await SafeAsync(() => engine.SyncAsync(refreshRefData));
        IsUnavailable = engine.IsUnavailable;
        ReloadSites();
        if (!IsUnavailable && SelectedSite is not null)
        {
            await LoadDayAsync();
        }

        IsLoading = false;
        UpdateStatus();
    }

    private void ReloadSites()
    {
        var engine = _engine!;
        var all = engine.Store.AllSites();
        _loadingSites = true;
        try
        {
            // Keeps the current selection, else the store's remembered site, else the first site;
            // with an empty list SelectedSite becomes null.
            var keep = SelectedSite?.Id ?? engine.Store.LastSiteId;
            Sites.Clear();
            foreach (var site in all)
            {
                Sites.Add(site);
            }

            SelectedSite = Sites.FirstOrDefault(s => s.Id == keep) ?? Sites.FirstOrDefault();
        }
        finally
        {
            _loadingSites = false;
        }

        // A missing RefDataAge while offline means sites were never fetched, so the hint asks for
        // a connection instead of an admin.
        NoSitesText = (!engine.IsOnline && engine.Store.RefDataAge() is null)
            ? "Connect to the internet once to load your construction sites."
            : "Ask your Caldafen admin to create construction sites.";
        OnPropertyChanged(nameof(ShowNoSites));
        OnPropertyChanged(nameof(ShowReport));
    }

    /// <summary>
    /// The day key uses the local date as four-digit year, month and day joined by hyphens,
    /// independent of the user's culture.
    /// </summary>
    private async Task LoadDayAsync()
    {
        var engine = _engine;
        if (engine is null || SelectedSite is not { } site)
        {
            return;
        }

        var day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        try
        {
            // Assigning Detail fires OnDetailChanged, which updates the draft, submit and report
            // flags.
            Detail = await engine.LoadDayAsync(site.Id, day);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daily report: loading the day failed");
            StatusText = "Couldn't open today's report. Try Refresh.";
            return;
        }

        IsUnavailable = engine.IsUnavailable;
        RefreshFromStore();
        _ = SyncAsync();
    }

    /// <summary>
    /// Rebuilds the displayed rows from the store; it mutates ObservableCollections, which is why
    /// OnEngineChanged dispatches it to the UI thread. The store's copy of Detail replaces the
    /// current one, and the current one is kept when the store returns null. Once the report is no
    /// longer a draft, rows are built read-only.
    /// </summary>
    private void RefreshFromStore()
    {
        var engine = _engine;
        if (engine is null)
        {
            return;
        }

        IsUnavailable = engine.IsUnavailable;
        if (Detail is not null)
        {
            Detail = engine.Store.Detail(Detail.LocalId) ?? Detail;
        }

        Lines.Clear();
        if (Detail is not null)
        {
            // Category ids must be unique here, because ToDictionary throws on a repeated key; a
            // line whose category is unknown gets a null name.
            var categories = engine.Store.AllCategories()
                .ToDictionary(c => c.Id, c => c.CompleteName);
            foreach (var line in engine.Store.Lines(Detail.LocalId))
            {
                Lines.Add(new DcrLineRow(
                    line,
                    line.CategoryId is { } id && categories.TryGetValue(id, out var name) ? name : null,
                    !IsDraft));
            }
        }

        OnPropertyChanged(nameof(HasNoLines));

        Photos.Clear();
        if (Detail is not null)
        {
            foreach (var photo in engine.Store.Photos(Detail.LocalId))
            {
                Photos.Add(new DcrPhotoRow(photo, !IsDraft));
            }
        }

        OnPropertyChanged(nameof(PhotoCountText));
        UpdateStatus();
    }

    /// <summary>
    /// Counts unsent lines and photos, plus one for a detail still marked pending and not yet known
    /// to the server. The state is chosen in a fixed order: offline, syncing, problem, pending,
    /// synced. For example, online and idle with two pending lines, one pending photo and a new
    /// pending detail gives "4 items waiting to send", but a single line in error would show "1
    /// item not sent" instead.
    /// </summary>
    private void UpdateStatus()
    {
        var engine = _engine;
        if (engine is null)
        {
            return;
        }

        var lines = Lines.Select(r => r.Line).ToList();
        var photos = Photos.Select(r => r.Photo).ToList();
        var pending = lines.Count(l => l.SyncStatus == "pending")
                      + photos.Count(p => p.SyncStatus == "pending")
                      + (Detail is not null && Detail.OdooId is null && Detail.SyncStatus == "pending" ? 1 : 0);
        var problems = lines.Count(l => l.SyncStatus == "error") + photos.Count(p => p.SyncStatus == "error");

        if (!engine.IsOnline)
        {
            SyncState = "offline";
            SyncText = pending > 0 ? $"Offline — {Items(pending)} saved on this computer" : "Offline";
        }
        else if (engine.IsSyncing)
        {
            SyncState = "syncing";
            SyncText = "Sending…";
        }
        else if (problems > 0)
        {
            SyncState = "problem";
            SyncText = $"{Items(problems)} not sent";
        }
        else if (pending > 0)
        {
            SyncState = "pending";
            SyncText = $"{Items(pending)} waiting to send";
        }
        else
        {
            SyncState = "synced";
            SyncText = "All sent";
        }

        // With no Detail, submitting is blocked and no reason is shown; otherwise DcrSubmitGate
        // decides and supplies the hint.
        var check = Detail is null
            ? new DcrSubmitCheck(false, null)
            : DcrSubmitGate.Check(engine.IsOnline, Detail, lines, photos);
        CanSubmit = check.CanSubmit && !IsSubmitting;
        SubmitHint = check.Reason;
        // Online, the status text becomes the engine's LastError, replacing any message set
        // earlier.
        StatusText = !engine.IsOnline
            ? "You're offline. Keep writing — your report is saved on this computer and sent when you're back online."
            : engine.LastError;
    }

    /// <summary>
    /// 1 gives "1 item"; any other count, including 0, gives "N items".
    /// </summary>
    private static string Items(int n) => n == 1 ? "1 item" : $"{n} items";

    /// <summary>Categories from the local store.</summary>
    public IReadOnlyList<RefCategory> Categories =>
        _engine?.Store.AllCategories() ?? Array.Empty<RefCategory>();

    /// <summary>Raised when the composer must open.</summary>
    public event Action<LocalDcrLine?>? ComposerRequested;

    /// <summary>Raised when photos must be picked.</summary>
    public event Action? PhotoPickRequested;

    /// <summary>
    /// Raised by hand in RefreshFromStore, because Photos changes do not notify this property.
    /// </summary>
    public string PhotoCountText => Photos.Count == 1 ? "1 photo" : $"{Photos.Count} photos";

    /// <summary>
    /// A null argument tells the composer to create a new activity rather than edit one.
    /// </summary>
    [RelayCommand]
    private void AddActivity()
    {
        if (CanAddActivity)
        {
            ComposerRequested?.Invoke(null);
        }
    }

    [RelayCommand]
    private void EditActivity(DcrLineRow row)
    {
        if (row is { CanEdit: true })
        {
            ComposerRequested?.Invoke(row.Line);
        }
    }

    /// <summary>
    /// The store removes the line, and the rows are rebuilt at once. If the line already had a
    /// server id, the day is loaded again so the displayed state matches the server.
    /// </summary>
    [RelayCommand]
    private void RemoveActivity(DcrLineRow row)
    {
        if (row is not { CanRemove: true } || _engine is null)
        {
            return;
        }

        _engine.Store.RemoveUnsentLine(row.Line.LocalId);
        RefreshFromStore();
        if (row.Line.OdooId is not null)
        {
            // removing a line the server already has — the day's state must be re-read
            _ = LoadDayAsync();
        }
    }

    [RelayCommand]
    private void AddPhoto()
    {
        if (CanAddActivity)
        {
            PhotoPickRequested?.Invoke();
        }
    }

    /// <summary>Copies picked files into the day's local photo folder and queues them.</summary>
    public void AddPhotos(IEnumerable<string> files)
    {
        // Needs an engine, a loaded Detail and a store root; otherwise the picked files are
        // ignored.
        var engine = _engine;
        if (engine is null || Detail is not { } detail || engine.Store.Root is not { } root)
        {
            return;
        }

        var dir = Path.Combine(root, "photos", detail.DetailDate);
        Directory.CreateDirectory(dir);
        foreach (var source in files)
        {
            try
            {
                // Each copy gets a new GUID name with the source's extension in lower case, so
                // "Site.JPG" becomes a file ending in ".jpg" and two picks of the same file never
                // collide.
                var dest = Path.Combine(dir, $"{Guid.NewGuid()}{Path.GetExtension(source).ToLowerInvariant()}");
                File.Copy(source, dest);
                // Saving the photo record queues it for upload; a copy or save that fails with an
                // I/O or access error is logged and the remaining files are still processed.
                engine.Store.SavePhoto(new LocalDcrPhoto { DetailLocalId = detail.LocalId, LocalPath = dest });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Daily report: copying a photo failed");
                StatusText = $"Couldn't add {Path.GetFileName(source)}: {ex.Message}";
            }
        }

        // The rows are refreshed and a sync started once, after all the files.
        RefreshFromStore();
        _ = SyncAsync();
    }

    [RelayCommand]
    private void RemovePhoto(DcrPhotoRow row)
    {
        if (row is not { CanRemove: true } || _engine is null)
        {
            return;
        }

        // Returns the local file path of the removed photo, or null; when deleting the copy fails,
        // the error is ignored.
        var file = _engine.Store.RemoveUnsentPhoto(row.Photo.LocalId);
        if (file is not null)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // the file was never uploaded; a leftover copy is harmless
            }
        }

        RefreshFromStore();
    }

    /// <summary>
    /// Asks ConfirmSubmit first when it is set, and a declined prompt changes nothing. Failures
    /// from the result or from an exception are collected and raised through SubmitFailed only
    /// after the rows are refreshed, so the screen already shows the store's state when the message
    /// appears.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task Submit()
    {
        var engine = _engine;
        if (engine is null || Detail is not { } detail)
        {
            return;
        }

        if (ConfirmSubmit is not null
            && !ConfirmSubmit("Submit today's report? Once it is submitted, you can't add activities or photos to it."))
        {
            return;
        }

        IsSubmitting = true;
        // Cleared at once so the command disables before the next UpdateStatus runs;
        // RefreshFromStore recomputes it afterwards.
        CanSubmit = false;
        string? failure = null;
        try
        {
            var result = await engine.SubmitAsync(detail.LocalId);
            if (!result.Ok)
            {
                failure = result.Message;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daily report: submit failed");
            failure = "Something went wrong. Try again in a moment.";
        }
        finally
        {
            // Reset in finally so a thrown submit does not leave the command disabled.
            IsSubmitting = false;
        }

        RefreshFromStore();
        if (failure is not null)
        {
            SubmitFailed?.Invoke(failure);
        }
    }

    /// <summary>
    /// A null value (from a cleared site list) is ignored; otherwise the site is remembered as
    /// LastSiteId even during a reload.
    /// </summary>
    partial void OnSelectedSiteChanged(RefSite? value)
    {
        if (value is null || _engine is null)
        {
            return;
        }

        _engine.Store.LastSiteId = value.Id;
        if (!_loadingSites)
        {
            _ = LoadDayAsync();
        }
    }

    /// <summary>
    /// Raises every property derived from Detail, since none of them is notified otherwise.
    /// </summary>
    partial void OnDetailChanged(LocalDcrDetail? value)
    {
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(CanAddActivity));
        OnPropertyChanged(nameof(ShowReport));
        OnPropertyChanged(nameof(IsSubmitted));
        OnPropertyChanged(nameof(ShowSubmit));
    }

    /// <summary>Saves the composed activity locally and schedules a sync.</summary>
    public void SaveActivity(LocalDcrLine? editing, ActivityDraft draft)
    {
        // A blank or whitespace title saves nothing.
        var engine = _engine;
        if (engine is null || Detail is not { } detail || string.IsNullOrWhiteSpace(draft.Title))
        {
            return;
        }

        // When editing, the existing line keeps its identity and sequence through the with-copy; a
        // new line takes the store's next sequence for this detail.
        var line = editing ?? new LocalDcrLine { DetailLocalId = detail.LocalId, Sequence = engine.Store.NextSequence(detail.LocalId) };
        line = line with
        {
            Title = draft.Title.Trim(),
            Description = draft.DescriptionHtml,
            ActivityType = draft.ActivityType,
            CategoryId = draft.CategoryId,
        };
        // Saved locally first, so the activity survives even if the sync that follows fails.
        engine.Store.SaveLineEdit(line);
        RefreshFromStore();
        _ = SyncAsync();
    }
}
