namespace MelbeNor.Dcr;

/// <summary>
/// The local‑first sync engine for the Daily Capture Report.
///
/// The UI writes to <see cref="Store"/> and re‑reads it every repaint. This engine works in
/// the background: whenever the machine is online it reads the foreman's shared reference
/// data (sites, work categories — cached for hours) and pushes every report, activity and
/// photo that has not been acknowledged by the server.
///
/// Every mutation bumps a revision, and the acks record the revision that was sent, so an
/// edit that lands while an upload is in flight is simply uploaded again.
/// A pass in flight is never restarted — a trigger that arrives meanwhile schedules one more.
/// </summary>
internal sealed class DcrSyncEngine
{
    /// <summary>The foreman's shared context — cached for hours, refreshed when this is exceeded.</summary>
    public static readonly TimeSpan RefDataMaxAge = TimeSpan.FromHours(4);

    private readonly IDcrApi _api;
    private readonly INetworkStatus _network;
    /// <summary>
    /// One permit, so a sync pass and a submit never reach the server at once. SyncAsync only tries
    /// to take it, while SubmitAsync waits for it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // 0 idle · 1 a trigger arrived. It is edges, not a queue — one pending bit is enough
    // because the reason is always "re‑read the store from the top".
    private int _rerun;

    public DcrStore Store { get; }
    public bool IsSyncing { get; private set; }
    /// <summary>The last connection problem, in plain words. Null when healthy.</summary>
    public string? LastError { get; private set; }
    /// <summary>True when the connected Caldafen has no report endpoint (404) — push nothing.</summary>
    public bool IsUnavailable { get; private set; }
    /// <summary>Raised after every pass that changed something. The health stamp uses this.</summary>
    public event Action? Changed;

    public DcrSyncEngine(IDcrApi api, DcrStore store, INetworkStatus network)
    {
        _api = api;
        Store = store;
        _network = network;
    }

    public bool IsOnline => _network.IsOnline;

    // ---------------------------------------------------------------- the sync pass

    /// <param name="refreshRefData">Force the shared caches (sites, categories, …) to be re‑read.</param>
    public async Task SyncAsync(bool refreshRefData = false, CancellationToken ct = default)
    {
        // Returns before the trigger bit is set, so nothing is scheduled while offline.
        if (!_network.IsOnline) return;

        // Take the trigger before any work so anything that arrives while this pass runs —
        // including a tick or a foreground event that was coalesced away — schedules one
        // more pass instead of being dropped.
        Volatile.Write(ref _rerun, 1);
        // Re-checked after the gate is released. A trigger that came after the last exchange found
        // the gate still held and returned, so this caller runs it.
        while (Volatile.Read(ref _rerun) == 1)
        {
            if (!await _gate.WaitAsync(0, ct)) return;   // a pass is running — it re‑runs for us
            try
            {
                SetSyncing(true);
                // Reads and clears the bit in one step. Any number of triggers during a round
                // cause exactly one more round.
                while (Interlocked.Exchange(ref _rerun, 0) == 1)
                {
                    await RefreshRefDataAsync(refreshRefData, ct);
                    refreshRefData = false;
                    if (IsUnavailable) break;

                    try
                    {
                        // Order matters: lines and photos wait for their report's server id, so a
                        // report created here lets them go in the same round.
                        await PushDetailsAsync(ct);
                        await PushNewLinesAsync(ct);
                        await PushLineUpdatesAsync(ct);
                        await PushPhotosAsync(ct);
                        // Refusals are caught per row, so reaching here means no connection
                        // problem. This also clears one left by the reference-data read.
                        LastError = null;
                    }
                    catch (Exception ex) when (DcrErrors.IsConnectionProblem(ex) && !ct.IsCancellationRequested)
                    {
                        // Nothing reached the server, so the state in the store is still the
                        // truth — no repaint of local data is needed.
                        LastError = ConnectionMessage(ex);
                        // There is no immediate retry. The outer loop still runs one more pass if
                        // a trigger arrived meanwhile.
                        break;
                    }
                }
            }
            finally { SetSyncing(false); _gate.Release(); }
        }
    }

    private void SetSyncing(bool value)
    {
        IsSyncing = value;
        Changed?.Invoke();
    }

    /// <summary>
    /// 401 is retried like a connection problem, but only a new login fixes it, so it gets its own
    /// wording.
    /// </summary>
    private static string ConnectionMessage(Exception ex) => ex is Network.OdooException { StatusCode: 401 }
        ? "Your Caldafen login has expired. Log in again to send your report."
        : "Couldn't reach Caldafen. Your report is saved on this computer and will be sent when the connection is back.";

    // ---------------------------------------------------------------- reference data

    private async Task RefreshRefDataAsync(bool force, CancellationToken ct)
    {
        var age = Store.RefDataAge();
        // A cache that was never loaded has no age and is always read. Example: data read 3h59m
        // ago is kept; at 4h it is read again.
        if (!force && !IsUnavailable && age.HasValue && age.Value < RefDataMaxAge) return;

        try
        {
            var ctx = await _api.GetDcrContextAsync(ct);
            Store.ReplaceRefData(ctx.Sites ?? [], ctx.Categories ?? []);
            IsUnavailable = false;
        }
        catch (Exception ex) when (DcrErrors.IsMissingRoute(ex))
        {
            // An Odoo that predates the report. Remember it and push nothing — every pass
            // asks again in case that has changed.
            IsUnavailable = true;
        }
        catch (Exception ex) when (DcrErrors.IsConnectionProblem(ex) && !ct.IsCancellationRequested)
        {
            // Not fatal: the pushes still run and clear this if they get through.
            LastError = ConnectionMessage(ex);
        }
        catch (Exception ex) when (DcrErrors.IsRefusal(ex))
        {
            LastError = DcrErrors.RefusalMessage(ex);
        }
    }

    // ---------------------------------------------------------------- push: reports

    private async Task PushDetailsAsync(CancellationToken ct)
    {
        foreach (var pending in Store.PendingDetails())
        {
            try
            {
                var resp = await _api.CreateDcrDetailAsync(pending.SiteId, pending.DetailDate, ct);
                // With no status code this counts as a connection problem, so the pass ends and
                // the report stays pending.
                if (resp.Detail is null) throw new Network.OdooException("Empty response", null);
                Store.MarkDetailSynced(pending.LocalId, resp.Detail.Id, resp.Detail.State);
                // The same envelope carries the report's lines (normally none — a first push
                // is a day no one has touched yet), so every push is also a pull.
                MergeServerLines(pending.LocalId, resp.AllLines);
            }
            catch (Exception ex) when (DcrErrors.IsRefusal(ex))
            {
                // Handled per row: a refused report is marked and the loop goes on. Connection
                // problems escape the loop and end the whole push.
                Store.MarkDetailError(pending.LocalId, DcrErrors.RefusalMessage(ex));
            }
            Changed?.Invoke();
        }
    }

    // ---------------------------------------------------------------- push: lines

    private async Task PushNewLinesAsync(CancellationToken ct)
    {
        foreach (var line in Store.PendingLines())
        {
            // A line can only be sent once its report exists on the server.
            if (Store.Detail(line.DetailLocalId)?.OdooId is not { } detailId) continue;

            try
            {
                // The local id travels as the client uuid, which MergeServerLines matches on.
                var resp = await _api.AddDcrLineAsync(new Network.DcrLineAddRequest(
                    detailId, line.Title, line.Description, line.ActivityType, line.CategoryId,
                    line.Sequence, line.LocalId), ct);
                // The revision read before the call is the one acknowledged, so an edit made
                // during the call is sent again.
                Store.MarkLineSent(line.LocalId, resp.LineId, line.Revision);
            }
            catch (Exception ex) when (DcrErrors.IsRefusal(ex))
            {
                Store.MarkLineError(line.LocalId, DcrErrors.RefusalMessage(ex));
            }
            Changed?.Invoke();
        }
    }

    private async Task PushLineUpdatesAsync(CancellationToken ct)
    {
        foreach (var line in Store.PendingLineUpdates())
        {
            try
            {
                await _api.UpdateDcrLineAsync(new Network.DcrLineUpdateRequest(
                    line.OdooId!.Value, line.Title, line.Description, line.ActivityType, line.CategoryId ?? 0), ct);
                Store.MarkLineSent(line.LocalId, line.OdooId!.Value, line.Revision);
            }
            catch (Exception ex) when (DcrErrors.IsRefusal(ex))
            {
                Store.MarkLineError(line.LocalId, DcrErrors.RefusalMessage(ex));
            }
            Changed?.Invoke();
        }
    }

    // ---------------------------------------------------------------- push: photos

    private async Task PushPhotosAsync(CancellationToken ct)
    {
        foreach (var photo in Store.PendingPhotos())
        {
            if (Store.Detail(photo.DetailLocalId)?.OdooId is not { } detailId) continue;

            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(photo.LocalPath, ct); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is marked error instead of retried. DcrSubmitGate then blocks
                // submit until the photo is dealt with.
                Store.MarkPhotoError(photo.LocalId, "The photo file is missing from this computer.");
                Changed?.Invoke();
                continue;
            }

            try
            {
                // The whole file is held in memory and grows by a third as base64: 3 MB becomes
                // about 4 MB of text.
                var resp = await _api.UploadDcrPhotoAsync(new Network.DcrPhotoUploadRequest(
                    detailId, Path.GetFileName(photo.LocalPath),
                    Convert.ToBase64String(bytes), PhotoMimetype(photo.LocalPath), photo.LocalId), ct);
                Store.MarkPhotoSynced(photo.LocalId, resp.AttachmentId);
            }
            catch (Exception ex) when (DcrErrors.IsRefusal(ex))
            {
                Store.MarkPhotoError(photo.LocalId, DcrErrors.RefusalMessage(ex));
            }
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Chosen by extension only, in any case: "IMG_01.JPG" gives image/jpeg, and a missing or
    /// unknown extension gives application/octet-stream.
    /// </summary>
    internal static string PhotoMimetype(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        _ => "application/octet-stream",
    };

    // ---------------------------------------------------------------- submit

    public DcrSubmitCheck CheckSubmit(string detailLocalId) =>
        DcrSubmitGate.Check(_network.IsOnline, Store.Detail(detailLocalId),
            Store.Lines(detailLocalId).ToList(), Store.Photos(detailLocalId).ToList());

    /// <summary>
    /// Flush everything, check the report is complete, and only then ask the server to
    /// submit. The button is gated on <see cref="CheckSubmit"/>, but the gate's verdict is a
    /// snapshot: if connectivity dropped in between, the confirm call fails and this returns
    /// the failure rather than reporting success — the report stays pending until the next
    /// tick succeeds.
    /// </summary>
    public async Task<DcrSubmitResult> SubmitAsync(string detailLocalId, CancellationToken ct = default)
    {
        // SyncAsync takes the gate itself, so it runs before the gate is taken here. If it
        // returned because a pass held the gate, the wait below outlasts that pass and the check
        // sees its results.
        await SyncAsync(false, ct);
        // While the gate is held, SyncAsync calls set the rerun bit and return; the finally block
        // starts that pass.
        await _gate.WaitAsync(ct);
        try
        {
            var check = CheckSubmit(detailLocalId);
            if (!check.CanSubmit) return new DcrSubmitResult(false, check.Reason ?? "This report can't be submitted.");

            // Check passes only for a report that has a server id, which backs both null-forgiving
            // operators.
            var detail = Store.Detail(detailLocalId)!;
            try
            {
                var resp = await _api.SubmitDcrDetailAsync(detail.OdooId!.Value, ct);
                Store.SetDetailState(detailLocalId,
                    string.IsNullOrEmpty(resp.State) ? LocalDcrDetail.StateSubmitted : resp.State);
                return new DcrSubmitResult(true, null);
            }
            catch (Exception ex) when (DcrErrors.IsConnectionProblem(ex) && !ct.IsCancellationRequested)
            {
                return new DcrSubmitResult(false, ConnectionMessage(ex));
            }
            catch (Exception ex) when (DcrErrors.IsRefusal(ex))
            {
                return new DcrSubmitResult(false, DcrErrors.RefusalMessage(ex));
            }
        }
        finally
        {
            _gate.Release();
            Changed?.Invoke();
            // A trigger that arrived while the gate was held gets its pass now.
            if (Volatile.Read(ref _rerun) == 1) _ = SyncAsync();
        }
    }

    // ---------------------------------------------------------------- load day

    /// <summary>
    /// Online when possible: pull the authoritative copy of that day (its sites and their
    /// activities) into the store, so a machine that never held the day still sees it and any
    /// edit made elsewhere appears here. Offline or not found: whatever is local, or a plain
    /// new draft. Lines with pending work on this machine win over the server — they are
    /// newer than what the server last acknowledged.
    /// </summary>
    public async Task<LocalDcrDetail> LoadDayAsync(int siteId, string date, CancellationToken ct = default)
    {
        // Read first so the server copy keeps the local id that stored lines point to.
        var local = Store.DetailForDate(date, siteId);

        if (_network.IsOnline && !IsUnavailable)
        {
            try
            {
                var resp = await _api.GetDcrTodayAsync(siteId, date, ct);
                if (resp?.Detail is { } d)
                {
                    var detail = ((local ?? new LocalDcrDetail { SiteId = siteId, DetailDate = date }) with
                    {
                        OdooId = d.Id,
                        State = string.IsNullOrEmpty(d.State) ? LocalDcrDetail.StateDraft : d.State,
                        SyncStatus = "synced",
                        LastError = null,
                    });
                    Store.SaveDetail(detail);
                    MergeServerLines(detail.LocalId, resp.AllLines);
                    Changed?.Invoke();
                    return detail;
                }
            }
            catch (Exception ex) when (DcrErrors.IsMissingRoute(ex))
            {
                IsUnavailable = true;
                Changed?.Invoke();
            }
            catch (Exception ex) when ((DcrErrors.IsConnectionProblem(ex) || DcrErrors.IsRefusal(ex))
                                       && !ct.IsCancellationRequested)
            {
                LastError = DcrErrors.IsConnectionProblem(ex) ? ConnectionMessage(ex) : DcrErrors.RefusalMessage(ex);
                Changed?.Invoke();
            }
        }

        if (local != null) return local;

        // Nothing anywhere yet — a new draft.
        var fresh = new LocalDcrDetail { SiteId = siteId, DetailDate = date };
        // Saved so the next load of this site and date finds this draft instead of making another.
        Store.SaveDetail(fresh);
        return fresh;
    }

    /// <summary>
    /// Fold the server's lines into the store without clobbering a line that has pending work:
    /// matched first by server id, then by the uuid this desktop minted.
    /// <para/>Internal, not private, so the merge rules have a test of their own — a broken
    /// match here is rows stacking up in the list again.
    /// </summary>
    internal void MergeServerLines(string detailLocalId, IReadOnlyList<Network.DcrLineDto> serverLines)
    {
        // The merge only adds and updates. A local line the server doesn't list is left as it is.
        if (serverLines.Count == 0) return;

        var existing = Store.Lines(detailLocalId);
        for (int i = 0; i < serverLines.Count; i++)
        {
            var dto = serverLines[i];
            var local = existing.FirstOrDefault(l => l.OdooId == dto.Id)
                        ?? (string.IsNullOrEmpty(dto.ClientUuid) ? null : existing.FirstOrDefault(l => l.LocalId == dto.ClientUuid));

            // When the server has no sequence, position times ten is used: the third line gets 30.
            int sequence = dto.Sequence > 0 ? dto.Sequence : (i + 1) * 10;
            if (local == null)
            {
                // The client uuid becomes the local id when present, so the next merge finds this
                // line by either key.
                Store.SaveLine(new LocalDcrLine
                {
                    LocalId = string.IsNullOrEmpty(dto.ClientUuid) ? Guid.NewGuid().ToString() : dto.ClientUuid,
                    OdooId = dto.Id,
                    DetailLocalId = detailLocalId,
                    Title = dto.Title,
                    Description = dto.Description,
                    ActivityType = string.IsNullOrEmpty(dto.ActivityType) ? "today" : dto.ActivityType,
                    CategoryId = dto.CategoryId,
                    Sequence = sequence,
                    SyncStatus = LocalDcrLine.StatusSynced,
                });
            }
            else if (local.SyncStatus == LocalDcrLine.StatusSynced)
            {
                // Only synced lines take the server's values. Lines with pending work keep their
                // local edits.
                Store.SaveLine(local with
                {
                    OdooId = dto.Id,
                    Title = dto.Title,
                    Description = dto.Description,
                    ActivityType = string.IsNullOrEmpty(dto.ActivityType) ? local.ActivityType : dto.ActivityType,
                    CategoryId = dto.CategoryId,
                    Sequence = sequence,
                });
            }
            else if (local.OdooId == null)
            {
                // Still in the queue and the server has just learned its uuid: from the next
                // push it knows it, and a retry after a lost response adds no duplicate.
                Store.SaveLine(local with { OdooId = dto.Id });
            }
        }
    }
}
