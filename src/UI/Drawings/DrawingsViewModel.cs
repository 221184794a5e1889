using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.Drawings;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Drawings;

/// <summary>The drawings screen: lists the selected project's current sheets, lets the operator keep
/// a project offline, and falls back to the saved copy when there's no connection.</summary>
internal sealed partial class DrawingsViewModel(
    IOdooApiClient api,
    ISettingsStore settings,
    ILogger<DrawingsViewModel> logger,
    ICredentialStore credentials) : ObservableObject
{
    private List<DrawingSheet> _sheets = [];
    private bool _isLive;

    // Rebuilt in LoadAsync so a changed server or database is picked up on the next visit.
    private OfflineDrawingStore _store = new(OfflineDrawingStore.DefaultRoot(settings.ServerUrl, settings.Database));

    public ObservableCollection<DrawingProject> Projects { get; } = [];
    public ObservableCollection<SheetRow> Rows { get; } = [];

    [ObservableProperty]
    public partial DrawingProject? SelectedProject { get; set; }

    [ObservableProperty]
    public partial string Query { get; set; } = string.Empty;
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>True while an offline sync is downloading/uploading — kept separate from
    /// <see cref="IsBusy"/> (which gates the drawing-list refresh itself) so both can show at once.
    /// Drives the visible sync-progress indicator and the guard on starting a second sync before the
    /// first finishes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTogglePin))]
    public partial bool IsSyncing { get; set; }

    [ObservableProperty]
    public partial bool IsPinned { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>An informational line under the toolbar — e.g. how many drawings were refreshed
    /// offline, or that the list on screen is the offline copy rather than a live one. Distinct from
    /// <see cref="ErrorMessage"/> so a "you're offline, showing your saved copy" notice never renders
    /// as an error.</summary>
    [ObservableProperty]
    public partial string? StatusText { get; set; }

    /// <summary>True when the grid is currently showing the last-synced snapshot rather than a live
    /// fetch — a pinned project's live fetch failed so the snapshot is standing in.</summary>
    [ObservableProperty]
    public partial bool IsOfflineList { get; set; }

    /// <summary>Shown in place of the empty grid when there's nothing to list.</summary>
    [ObservableProperty]
    public partial string EmptyText { get; set; } = "Choose a project to see its drawings.";

    /// <summary>Raised when the operator opens a sheet.</summary>
    public event Action<DrawingSheet, OfflineSheetEntry?, string?, DateTimeOffset?>? OpenRequested;

    public bool CanTogglePin => !IsSyncing;

    private OfflineManifest? _manifest;

    /// <summary>The latest offline sync outcome, shown in the status line while the project is pinned.</summary>
    private string? _syncSummary;

    partial void OnSelectedProjectChanged(DrawingProject? value)
    {
        // A cleared selection returns early, so the remembered project id isn't overwritten.
        if (value is null) return;
        settings.Set("drawings_last_project_id", value.Id);
        _ = LoadSetAsync();
    }

    partial void OnQueryChanged(string value) => RebuildRows();

    [RelayCommand]
    private Task Refresh() => LoadSetAsync();

    /// <summary>Called when the tab first opens, or when the operator comes back to it afterward.
    /// Rebuilds the offline store first rather than trusting the old one — the server or database
    /// may have changed since the last visit.</summary>

    public async Task LoadAsync()
    {
        _store = new(OfflineDrawingStore.DefaultRoot(settings.ServerUrl, settings.Database));
        IsBusy = true;
        try
        {
            // If there's no connection, still let the operator in to work from whatever they've pinned — they can't
            // fetch the project list without one.
            List<DrawingProject> projects;
            try
            {
                projects = await api.GetDrawingProjectsAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or OdooException or TaskCanceledException)
            {
                // With no connection, only pinned projects are listed, built from their manifests.
                // Unpinned projects don't appear until the server answers again.
                projects = _store.AllManifests().Where(m => m.Pinned)
                    .Select(m => new DrawingProject(m.ProjectId, m.ProjectName, null, null, null)).ToList();
            }
            Projects.Clear();
            foreach (var p in projects) Projects.Add(p);

            var remembered = settings.DrawingsLastProjectId();
            // Prefers the current selection, then the remembered project, then the first in the
            // list.
            var target = Projects.FirstOrDefault(p => p.Id == SelectedProject?.Id)
                      ?? Projects.FirstOrDefault(p => p.Id == remembered)
                      ?? Projects.FirstOrDefault();
            // When the chosen project is already selected, this loads it directly instead of
            // reassigning SelectedProject. That keeps the selection as it is and loads the set
            // exactly once.
            if (target is not null && target.Id == SelectedProject?.Id) await LoadSetAsync();
            else SelectedProject = target;

            // Refresh every other pinned project's offline copy too, not just the one being opened,
            // which is selected by now and so left to LoadSetAsync.
            // Runs in the background so it doesn't hold up loading the project they actually want.
            RefreshOtherPinnedProjectsAsync();

            // An empty project list leaves no selection, so this replaces the "choose a project"
            // text.
            if (Projects.Count == 0)
                EmptyText = "No projects available. Check your connection to Caldafen.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Refetches the current project's drawing list — kicked off either by the Refresh button
    /// or automatically whenever the selected project changes (including the very first one, chosen by
    /// <see cref="LoadAsync"/>).</summary>

    private async Task LoadSetAsync()
    {
        var project = SelectedProject;
        if (project is null) return;
        IsBusy = true;
        ErrorMessage = null;
        // The manifest is read before the fetch so the catch below can fall back to the saved
        // snapshot.
        _manifest = _store.Manifest(project.Id);
        IsPinned = _manifest?.Pinned ?? false;
        try
        {
            var set = await api.GetCurrentSetAsync(project.Id, useCache: true);
            if (project != SelectedProject) return;     // selection moved on while this was in flight
            _sheets = set.Sheets;
            _isLive = true;
            IsOfflineList = false;
            RebuildRows();

            // Also quietly refresh the offline copy when pinned — already holding the reply makes this free.
            if (IsPinned) await SyncPinnedAsync(set);
        }
        catch (Exception ex)
        {
            // A failure for a project that is no longer selected must not replace the grid or
            // error of the project now on screen.
            if (project != SelectedProject) return;
            _isLive = false;

            // A pinned project always has its last snapshot — show that rather than an empty grid,
            // so the site can keep navigating offline.
            if (_manifest is { Pinned: true, Entries: [_, ..] })
            {
                // The snapshot is built from manifest entries, so it shows the revisions as of the
                // last sync.
                _sheets = [.. _manifest.Entries.Select(e => e.AsSheet())];
                IsOfflineList = true;
            }
            else
            {
                _sheets = [];
                ErrorMessage = Describe(ex);
            }
            RebuildRows();
        }
        finally
        {
            IsBusy = false;
            UpdateStatus();
        }
    }

    private void RebuildRows()
    {
        Rows.Clear();
        foreach (var group in DrawingListing.Grouped(_sheets, Query))
            foreach (var s in group.Sheets)
            {
                var localByRevisionId = _manifest?.EntryFor(s.SheetRevisionId);     // right when this is a pinned project
                var localByNumber = _manifest?.EntryFor(s.DocumentNumber, s.SheetNo); // same sheet, possibly another revision
                // The second entry is passed only when the device holds a different revision of
                // the same sheet. For example, if R2 is listed but only R1 is on the device, the
                // row gets null and R1. If R2 is on the device, it gets R2 and null.
                Rows.Add(new SheetRow(s, localByRevisionId, localByNumber?.SheetRevisionId == s.SheetRevisionId ? null : localByNumber));
            }
        // This text is set even when rows exist; it only shows when the filter leaves the grid
        // empty.
        EmptyText = _sheets.Count == 0
            ? SelectedProject is null ? "Choose a project to see its drawings." : "No issued drawings in this project yet."
            : $"No sheet matches “{Query}”.";
    }


    /// <summary>Pin / unpin the current project for offline use. Pinning syncs a local copy of the
    /// current set right away; unpinning drops the project from offline use.</summary>
    [RelayCommand]
    private async Task TogglePinned()
    {
        var project = SelectedProject;
        if (project is null) return;
        try
        {
            if (IsPinned)
            {
                _store.Pin(project.Id, project.Name);
                _manifest = _store.Manifest(project.Id);

                await SyncNow();
            }
            else
            {
                _store.Unpin(project.Id);
                _manifest = null;
                RebuildRows();      // the grid simply stops showing the "On device" dot
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorMessage = ex.Message; }

        UpdateStatus();
    }


    /// <summary>One downloader pass over the current project's set. Called eagerly on pin (so the first
    /// sync happens while the operator is still online) and from the Sync button — either way it
    /// downloads what's new or retries anything that failed last time.</summary>
    [RelayCommand]
    private async Task SyncNow()
    {
        var project = SelectedProject;
        if (project is null) return;
        try
        {
            var set = await api.GetCurrentSetAsync(project.Id, false);
            _sheets = set.Sheets;
            _isLive = true;
            IsOfflineList = false;
            await SyncPinnedAsync(set);
        }
        catch (Exception ex) { StatusText = "Couldn't sync: " + Describe(ex); }
    }

    private async Task SyncPinnedAsync(CurrentSetResponse set)
    {
        var project = SelectedProject;
        // Only one sync runs at a time. A call that arrives while a sync is running returns
        // without doing anything, so a pinned reload during SyncNow won't start a second download.
        if (project is null || IsSyncing) return;
        IsSyncing = true;
        _syncSummary = "Updating offline copy…";
        UpdateStatus();
        try
        {
            // Refetch the current set when the store still needs files for it.
            if (_store.NeedsDownload(project.Id, set))
                set = await api.GetCurrentSetAsync(project.Id, false);

            // Converts the megabyte cap to bytes. The 1024L literals force long arithmetic, so a
            // 4096 MB cap gives 4,294,967,296 bytes instead of overflowing int.
            var cap = settings.DrawingsStorageCapMb() * 1024L * 1024L;
            // Task.Run keeps the store's file work off the UI thread; the await resumes on the
            // calling context.
            var report = await Task.Run(() => _store.SyncAsync(
                project.Id, project.Name, set, cap,
                (sheet, dest, ct) => api.DownloadSheetAsync(sheet, dest, ct)));
            _syncSummary = report.Summary;
            if (report.Failed.Count > 0) logger.LogWarning("Offline drawings sync: {Count} sheet(s) failed", report.Failed.Count);

            var (outbox, _, _) = OfflineMarkups.For(settings, credentials);
            // Pending markups are pushed without being awaited, so the offline-copy status clears
            // without waiting on the upload.
            _ = Task.Run(() => outbox.SyncAsync(null));
        }
        catch (Exception ex) { _syncSummary = "Couldn't sync: " + Describe(ex); }
        finally
        {
            IsSyncing = false;
            // The manifest is re-read even when the sync failed, so rows show every file that was
            // written before the failure.
            _manifest = _store.Manifest(project.Id);
            RebuildRows();      // updates the "on device" dots, even when the sync failed partway
            UpdateStatus();
        }
    }

    /// <summary>Checks each other pinned project for newer markups/revision in the background — never
    /// blocks the current project's load, and quietly does nothing when offline.</summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    private async Task RefreshOtherPinnedProjectsAsync()
    {
        var cap = settings.DrawingsStorageCapMb() * 1024L * 1024L;
        var others = _store.AllManifests()
            .Where(m => m.Pinned && m.ProjectId != SelectedProject?.Id && m.GeneratedAt is not null);
        foreach (var m in others)
        {
            try
            {
                var changes = await api.GetDrawingChangesAsync(m.ProjectId, m.GeneratedAt);
                if (changes.IsEmpty) continue;      // nothing the folder doesn't already reflect
                var set = await api.GetCurrentSetAsync(m.ProjectId, useCache: false);
                await Task.Run(() => _store.SyncAsync(
                    m.ProjectId, m.ProjectName, set, cap,
                    (sheet, dest, ct) => api.DownloadSheetAsync(sheet, dest, ct)));
            }
            catch (Exception ex) when (ex is HttpRequestException or OdooException or TaskCanceledException)
            {
                // Logged at information level because being offline here is expected, not a fault.
                logger.LogInformation("Background drawings check skipped for project {Id}: {Message}", m.ProjectId, ex.Message);
                // No connection, or that project isn't drawing-enabled anymore — keep its saved copy as is
            }
        }

        // Runs after the loop so the storage total includes whatever the background syncs
        // downloaded.
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        var parts = new List<string>();
        // "g" is the short date and time in the current culture.
        if (IsOfflineList) parts.Add("Offline — showing your saved copy from " + (_manifest?.SyncedAt?.LocalDateTime.ToString("g") ?? "an earlier sync"));
        if (IsPinned && _syncSummary is not null) parts.Add(_syncSummary);

        var storageBytes = _store.TotalBytes();
        // Floating-point division keeps the fraction, e.g. 3,670,016 bytes shows as "3.5 MB". The
        // storage line appears whenever anything is stored, even if no project is pinned.
        if (IsPinned || storageBytes > 0) parts.Add($"Offline storage {storageBytes / 1_048_576.0:0.#} MB of {settings.DrawingsStorageCapMb()} MB");
        StatusText = parts.Count == 0 ? null : string.Join("  ·  ", parts);
    }

    [RelayCommand]
    private void Open(SheetRow? row) => OpenSheet(row, preferOffline: false);

    [RelayCommand]
    private void OpenOffline(SheetRow? row) => OpenSheet(row, preferOffline: true);

    private void OpenSheet(SheetRow? row, bool preferOffline)
    {
        if (row is null || SelectedProject is null) return;

        // When the list isn't live, only an offline copy can open. When the operator prefers
        // offline but no copy exists while live, it falls through to the online open below.
        if (preferOffline || !_isLive)
        {
            if (row.Offline is { } local) { OpenRequested?.Invoke(row.Sheet, local, _store.FilePath(SelectedProject.Id, local), _manifest?.SyncedAt); return; }
            if (!_isLive) { ErrorMessage = "You're offline and this sheet has no offline copy. Turn on \"Keep offline\" while online to keep one."; return; }
        }
        // The local file path is still passed when one exists, but with no entry and no sync time,
        // so the sheet opens as the live one.
        OpenRequested?.Invoke(row.Sheet, null, row.Offline is { } l ? _store.FilePath(SelectedProject.Id, l) : null, null);
    }

    /// <summary>A friendly one-liner for the failures a pilot plausibly hits on this screen — most
    /// importantly a server whose drawing endpoints don't exist yet, which shouldn't read as a bug
    /// in the app itself.</summary>
    internal static string Describe(Exception ex) => ex switch
    {
        HttpRequestException or TaskCanceledException => "Caldafen can't be reached right now.",
        OdooException { StatusCode: 404 } => "Drawing control isn't available on this Caldafen server yet.",
        _ => ex.Message,
    };
}
