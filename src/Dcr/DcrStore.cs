using System.Text.Json;

namespace MelbeNor.Dcr;

/// <summary>
/// The daily reports kept on this PC, one store per server and database: reports, their lines and
/// photos (the queue the sync engine drains), the cached sites and categories, and the last site.
/// Every change is written at once, whole, through a temporary file, so a report survives a
/// restart and a crash never leaves half a file.
/// </summary>
internal sealed class DcrStore
{
    private readonly object _gate = new();
    private readonly string _file;
    private readonly State _state;

    public DcrStore(string root)
    {
        Root = root;
        _file = Path.Combine(root, "reports.json");
        _state = File.Exists(_file)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(_file)) ?? new State()
            : new State();
    }

    /// <summary>The folder of this store; photos are copied under it.</summary>
    public string? Root { get; }

    public int? LastSiteId
    {
        get { lock (_gate) return _state.LastSiteId; }
        set => Change(s => s.LastSiteId = value);
    }

    // ---------------------------------------------------------------- reference data

    /// <summary>How long ago the sites and categories were read; null when never.</summary>
    public TimeSpan? RefDataAge()
    {
        lock (_gate) return _state.RefLoadedAt is { } at ? DateTimeOffset.UtcNow - at : null;
    }

    public void ReplaceRefData(IReadOnlyList<Network.DcrSite> sites, IReadOnlyList<Network.DcrCategory> categories) => Change(s =>
    {
        s.Sites = sites.DistinctBy(x => x.Id).Select(x => new RefSite(x.Id, x.Name ?? "")).ToList();
        s.Categories = categories.DistinctBy(x => x.Id)
            .Select(x => new RefCategory(x.Id, x.Name ?? "", x.CompleteName ?? x.Name ?? "", x.ParentId)).ToList();
        s.RefLoadedAt = DateTimeOffset.UtcNow;
    });

    public IReadOnlyList<RefSite> AllSites() { lock (_gate) return _state.Sites.ToList(); }

    public IReadOnlyList<RefCategory> AllCategories() { lock (_gate) return _state.Categories.ToList(); }

    // ---------------------------------------------------------------- reports

    public LocalDcrDetail? Detail(string localId) => Read(s => s.Details.FirstOrDefault(d => d.LocalId == localId));

    public LocalDcrDetail? DetailForDate(string date, int siteId) =>
        Read(s => s.Details.FirstOrDefault(d => d.DetailDate == date && d.SiteId == siteId));

    public void SaveDetail(LocalDcrDetail detail) => Change(s => Upsert(s.Details, detail, d => d.LocalId));

    public void SetDetailState(string localId, string state) => UpdateDetail(localId, d => d with { State = state });

    public IReadOnlyList<LocalDcrDetail> PendingDetails() =>
        Read(s => s.Details.Where(d => d.OdooId is null && d.SyncStatus == DcrSyncStatus.Pending).ToList());

    public void MarkDetailSynced(string localId, int odooId, string? state) => UpdateDetail(localId, d => d with
    {
        OdooId = odooId,
        State = string.IsNullOrEmpty(state) ? d.State : state,
        SyncStatus = DcrSyncStatus.Synced,
        LastError = null,
    });

    /// <summary>A refused report leaves the queue until the user changes it.</summary>
    public void MarkDetailError(string localId, string message) =>
        UpdateDetail(localId, d => d with { SyncStatus = DcrSyncStatus.Error, LastError = message });

    // ---------------------------------------------------------------- lines

    public IReadOnlyList<LocalDcrLine> Lines(string detailLocalId) =>
        Read(s => s.Lines.Where(l => l.DetailLocalId == detailLocalId).OrderBy(l => l.Sequence).ToList());

    public IReadOnlyList<LocalDcrLine> PendingLines() =>
        Read(s => s.Lines.Where(l => l.OdooId is null && l.SyncStatus == DcrSyncStatus.Pending).ToList());

    public IReadOnlyList<LocalDcrLine> PendingLineUpdates() =>
        Read(s => s.Lines.Where(l => l.OdooId is not null && l.SyncStatus == DcrSyncStatus.Pending).ToList());

    /// <summary>Stores the row as given, status included (the merge of the server's lines).</summary>
    public void SaveLine(LocalDcrLine line) => Change(s => Upsert(s.Lines, line, l => l.LocalId));

    /// <summary>
    /// The user's edit: a new revision, pending again, with no error. The server id and revision
    /// come from the stored row, which a sync may have moved on while the edit was open.
    /// </summary>
    public void SaveLineEdit(LocalDcrLine line) => Change(s =>
    {
        var stored = s.Lines.FirstOrDefault(l => l.LocalId == line.LocalId);
        Upsert(s.Lines, line with
        {
            OdooId = stored?.OdooId ?? line.OdooId,
            Revision = (stored?.Revision ?? line.Revision) + 1,
            SyncStatus = DcrSyncStatus.Pending,
            LastError = null,
        }, l => l.LocalId);
    });

    /// <summary>
    /// Records the server's id for a sent line. It counts as synced only when no edit came in
    /// while it was on its way; otherwise the newer revision stays pending.
    /// </summary>
    public void MarkLineSent(string localId, int odooId, int revisionSent) => UpdateLine(localId, l => l with
    {
        OdooId = odooId,
        SyncStatus = l.Revision == revisionSent ? DcrSyncStatus.Synced : l.SyncStatus,
        LastError = l.Revision == revisionSent ? null : l.LastError,
    });

    public void MarkLineError(string localId, string message) =>
        UpdateLine(localId, l => l with { SyncStatus = DcrSyncStatus.Error, LastError = message });

    public int NextSequence(string detailLocalId) =>
        Read(s => s.Lines.Where(l => l.DetailLocalId == detailLocalId).Select(l => l.Sequence).DefaultIfEmpty(0).Max() + 10);

    /// <summary>Drops a line that was never sent, or the refused change of one that was.</summary>
    public void RemoveUnsentLine(string localId) =>
        Change(s => s.Lines.RemoveAll(l => l.LocalId == localId && (l.OdooId is null || l.SyncStatus != DcrSyncStatus.Synced)));

    // ---------------------------------------------------------------- photos

    public IReadOnlyList<LocalDcrPhoto> Photos(string detailLocalId) =>
        Read(s => s.Photos.Where(p => p.DetailLocalId == detailLocalId).ToList());

    public IReadOnlyList<LocalDcrPhoto> PendingPhotos() =>
        Read(s => s.Photos.Where(p => p.OdooAttachmentId is null && p.SyncStatus == DcrSyncStatus.Pending).ToList());

    public void SavePhoto(LocalDcrPhoto photo) => Change(s => Upsert(s.Photos, photo, p => p.LocalId));

    public void MarkPhotoSynced(string localId, int attachmentId) => UpdatePhoto(localId, p => p with
    {
        OdooAttachmentId = attachmentId,
        SyncStatus = DcrSyncStatus.Synced,
        LastError = null,
    });

    public void MarkPhotoError(string localId, string message) =>
        UpdatePhoto(localId, p => p with { SyncStatus = DcrSyncStatus.Error, LastError = message });

    /// <summary>Drops a photo the server does not have; answers its file, for the caller to delete.</summary>
    public string? RemoveUnsentPhoto(string localId)
    {
        string? path = null;
        Change(s =>
        {
            var photo = s.Photos.FirstOrDefault(p => p.LocalId == localId && p.OdooAttachmentId is null);
            if (photo is null) return;
            s.Photos.Remove(photo);
            path = photo.LocalPath;
        });
        return path;
    }

    // ---------------------------------------------------------------- file

    private void UpdateDetail(string id, Func<LocalDcrDetail, LocalDcrDetail> edit) => Change(s => Replace(s.Details, d => d.LocalId == id, edit));
    private void UpdateLine(string id, Func<LocalDcrLine, LocalDcrLine> edit) => Change(s => Replace(s.Lines, l => l.LocalId == id, edit));
    private void UpdatePhoto(string id, Func<LocalDcrPhoto, LocalDcrPhoto> edit) => Change(s => Replace(s.Photos, p => p.LocalId == id, edit));

    private static void Replace<T>(List<T> rows, Predicate<T> match, Func<T, T> edit)
    {
        var i = rows.FindIndex(match);
        if (i >= 0) rows[i] = edit(rows[i]);
    }

    private static void Upsert<T>(List<T> rows, T row, Func<T, string> key)
    {
        var i = rows.FindIndex(r => key(r) == key(row));
        if (i >= 0) rows[i] = row; else rows.Add(row);
    }

    private T Read<T>(Func<State, T> read)
    {
        lock (_gate) return read(_state);
    }

    private void Change(Action<State> change)
    {
        lock (_gate)
        {
            change(_state);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_state));
            File.Move(temp, _file, overwrite: true);
        }
    }

    private sealed class State
    {
        public List<LocalDcrDetail> Details { get; set; } = [];
        public List<LocalDcrLine> Lines { get; set; } = [];
        public List<LocalDcrPhoto> Photos { get; set; } = [];
        public List<RefSite> Sites { get; set; } = [];
        public List<RefCategory> Categories { get; set; } = [];
        public DateTimeOffset? RefLoadedAt { get; set; }
        public int? LastSiteId { get; set; }
    }
}
