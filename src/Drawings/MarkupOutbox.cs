using System.Text.Json.Nodes;

namespace MelbeNor.Drawings;

/// <summary>
/// The annotation outbox: sends this client's work to the server — the same path for any number of
/// markups, whether made online or long ago offline.
///
/// <para>It owns no storage API and no transport details: it reads and writes through
/// <see cref="IMarkupOutboxStore"/> and speaks the markup routes through <see cref="IMarkupTransport"/>.</para>
///
/// <para>It is one logical writer, so every operation takes the outbox's single lock — edits, pulls
/// and pushes can arrive from different callers, so unserialised read-modify-write sequences would race.</para>
/// </summary>
internal sealed class MarkupOutbox
{
    private readonly IMarkupOutboxStore _store;
    private readonly IMarkupTransport _transport;
    private readonly string _clientId;
    private readonly string _deviceId;
    private readonly Func<double> _now;
    private readonly Func<double> _random;

    /// <summary>Sheets where a batch was refused as a whole: those resume one op at a time.</summary>
    private readonly HashSet<int> _singleMode = new();

    /// <summary>All mutations to this outbox are serialised through this lock.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <param name="now">The clock, in seconds — retry schedules are arithmetic on it, so tests pin it.</param>
    /// <param name="random">Backoff jitter's source, for the same reason.</param>
    public MarkupOutbox(
        IMarkupOutboxStore store,
        IMarkupTransport transport,
        string clientId,
        string deviceId,
        Func<double>? now = null,
        Func<double>? random = null)
    {
        _store = store;
        _transport = transport;
        _clientId = clientId;
        _deviceId = deviceId;
        // Seconds with a fraction, so for example 1234 ms becomes 1.234. Backoff and NextAttemptAt
        // are compared against this scale.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        _random = random ?? Random.Shared.NextDouble;
    }

    /// <summary>Runs <paramref name="fn"/> under the outbox's lock.</summary>
    private async Task<T> Exclusive<T>(Func<T> fn)
    {
        // SemaphoreSlim is not reentrant, so nothing running inside Exclusive may call another
        // Exclusive-wrapped method. Decide recurses into the private Decide for this reason.
        await _lock.WaitAsync().ConfigureAwait(false);
        try { return fn(); }
        finally { _lock.Release(); }
    }

    private Task Exclusive(Action fn) => Exclusive(() => { fn(); return 0; });

    /// <summary>After a crash mid-push: ops left in flight are owed again.</summary>
    public Task<int> RecoverAsync() => Exclusive(() =>
    {
        // Ops keep their Attempts count, so the retry after a crash still backs off by how often
        // they were tried.
        List<MarkupOp> inflight = _store.AllOps().Where(o => o.State == MarkupOpState.Inflight).ToList();
        _store.PutOps(inflight.Select(o => o with { State = MarkupOpState.Pending }));
        return inflight.Count;
    });

    // ---- reading --------------------------------------------------------------------------------

    /// <summary>The outbox in order — the source of what the editor shows as unsynced work.</summary>
    private List<MarkupOp> OpsOf(int? sheet = null) =>
        _store.AllOps().Where(o => sheet is null || o.SheetRevisionId == sheet).OrderBy(o => o.Seq).ToList();

    public Task<List<MarkupOp>> OpsAsync(int? sheet = null) => Exclusive(() => OpsOf(sheet));

    /// <summary>The ops waiting for a person — what the manage dialog lists.</summary>
    public Task<List<MarkupOp>> NeedsDecisionAsync() =>
        Exclusive(() => OpsOf().Where(o => o.State is MarkupOpState.Conflict or MarkupOpState.Superseded or MarkupOpState.Rejected).ToList());

    /// <summary>How many local ops have not yet been accepted (sent or not).</summary>
    public Task<int> PendingCountAsync() => Exclusive(() => _store.AllOps().Count);

    /// <summary>The local store's markups for one drawing.</summary>
    public Task<List<LocalMarkup>> LocalMarkupsAsync(int sheet) => Exclusive(() => _store.Markups(sheet).ToList());

    /// <summary>
    /// The drawing's markups the editor should show, taken from this store (seeded with everything
    /// the last pull or push brought in).
    ///
    /// <para>Every returned object carries <c>pending_conflict: true</c> when one of its ops is in
    /// conflict and needs a person's decision.</para>
    /// </summary>
    public Task<List<JsonObject>> MarkupsForAsync(int sheet) => Exclusive(() =>
    {
        // Only Conflict flags a markup. Superseded and Rejected ops do not set pending_conflict.
        HashSet<string> conflicted = OpsOf(sheet)
            .Where(o => o.State == MarkupOpState.Conflict)
            .Select(o => o.Uuid).ToHashSet();
        return _store.Markups(sheet).Select(m =>
        {
            // The stored object is cloned so that adding the flag never writes into the store's
            // copy.
            JsonObject o = (JsonObject)m.Object.DeepClone();
            if (conflicted.Contains(m.Uuid)) o["pending_conflict"] = true;
            return o;
        }).ToList();
    });

    // ---- recording ------------------------------------------------------------------------------

    /// <summary>Record the editor's ops for one drawing: the local copy of each markup and the outbox.</summary>
    public Task RecordAsync(int sheet, IEnumerable<EditorMarkupOp> ops) => Exclusive(() =>
    {
        foreach (EditorMarkupOp op in ops)
        {
            switch (op.Kind)
            {
                case MarkupOpKind.Create: RecordCreate(sheet, op.Uuid, op.Object!); break;
                case MarkupOpKind.Update: RecordUpdate(sheet, op.Uuid, op.Object!); break;
                // A comment without a body is recorded with an empty string rather than being
                // skipped.
                case MarkupOpKind.Comment: RecordComment(sheet, op.Uuid, MarkupOutboxRules.Str(op.Object?["body"]) ?? ""); break;
                default: RecordDelete(sheet, op.Uuid); break;
            }
        }
    });

    private MarkupOp NewOp(int sheet, string uuid, MarkupOpKind kind, JsonObject? obj = null,
        int? baseVersion = null, string? carriedFrom = null, int? retargetFrom = null) => new()
    {
        Seq = _store.NextSeq(),
        SheetRevisionId = sheet,
        Uuid = uuid,
        Kind = kind,
        Object = obj,
        BaseVersion = baseVersion,
        CarriedFromUuid = carriedFrom,
        RetargetFrom = retargetFrom,
        CreatedAt = _now(),
    };

    private void RecordCreate(int sheet, string uuid, JsonObject obj)
    {
        // The uuid is passed to Clean together with the object, so the stored copy is tied to that
        // uuid.
        JsonObject cleaned = MarkupOutboxRules.Clean(obj, uuid);
        _store.PutMarkups(new LocalMarkup(sheet, uuid, cleaned, null, null));
        _store.PutOps(NewOp(sheet, uuid, MarkupOpKind.Create, cleaned));
    }

    private void RecordUpdate(int sheet, string uuid, JsonObject obj)
    {
        LocalMarkup? current = _store.Markup(sheet, uuid);
        JsonObject cleaned = MarkupOutboxRules.Clean(obj, uuid);

        // An update that no longer carries the pending comment keeps the stored one.
        if (cleaned["pending_comment"] is null && current?.Object["pending_comment"] is { } kept)
            cleaned["pending_comment"] = kept.DeepClone();

        // The server version and server copy are carried over unchanged. Only the local object
        // changes.
        _store.PutMarkups(new LocalMarkup(sheet, uuid, cleaned, current?.ServerVersion, current?.ServerObject));

        // Creates and updates collapse into one op per markup: the server sees the net change when
        // the markup finally syncs, not every intermediate state. Comments are never folded into.
        MarkupOp? last = OpsOf(sheet).LastOrDefault(o => o.Uuid == uuid && o.Kind != MarkupOpKind.Comment);
        // Folding is allowed only into an op that has never been sent: Pending with Attempts 0. An
        // op that was sent or is held keeps what it sent, and a new Update follows it. A Delete is
        // never reopened by a later update.
        if (last is not null && last.State == MarkupOpState.Pending && last.Attempts == 0 && last.Kind != MarkupOpKind.Delete)
        {
            _store.PutOps(last with { Object = cleaned });
            return;
        }
        // A new update is based on the last server version seen, so the server can detect
        // intervening writes.
        _store.PutOps(NewOp(sheet, uuid, MarkupOpKind.Update, cleaned, baseVersion: current?.ServerVersion));
    }

    private void RecordComment(int sheet, string uuid, string body) =>
        _store.PutOps(NewOp(sheet, uuid, MarkupOpKind.Comment, new JsonObject
        {
            ["comment_uuid"] = Guid.NewGuid().ToString(), ["body"] = body,
        }));

    private void RecordDelete(int sheet, string uuid)
    {
        LocalMarkup? current = _store.Markup(sheet, uuid);
        // This includes comment ops, so a queued comment on the markup is dropped along with the
        // edits.
        List<MarkupOp> queued = OpsOf(sheet).Where(o => o.Uuid == uuid).ToList();

        // Still queued edits the server never saw owe it nothing more; dropping this markup's
        // not-yet-sent ops outright is what stops them going up.
        List<MarkupOp> unsent = new();
        // The walk starts at the newest op and stops at the first one that was sent or is held.
        // Only the unbroken run of never-sent ops at the tail is dropped; anything earlier must
        // still be answered by a Delete.
        for (int i = queued.Count - 1; i >= 0; i--)
        {
            MarkupOp op = queued[i];
            if (op.State != MarkupOpState.Pending || op.Attempts != 0) break;
            unsent.Add(op);
        }
        // The creationOnly check is true only when the dropped run contains the Create, meaning
        // the server has never heard of this markup.
        bool creationOnly = unsent.Any(o => o.Kind == MarkupOpKind.Create);
        _store.DeleteOps(unsent.Select(o => o.Seq));
        // The local markup goes in every case, so the editor stops showing it right away.
        _store.DeleteMarkups(sheet, [uuid]);

        // Created and deleted without ever reaching the server: nothing left to tell it.
        if (creationOnly && unsent.Count == queued.Count) return;

        // The Delete carries the last server copy and version, so the server can check it is
        // removing the state this client saw.
        _store.PutOps(NewOp(sheet, uuid, MarkupOpKind.Delete, current?.ServerObject, baseVersion: current?.ServerVersion));
    }

    // ---- pushing --------------------------------------------------------------------------------

    /// <summary>Push every sheet with work pending, stopping early if the session has lapsed.</summary>
    public async Task<MarkupPushReport> PushAllAsync(CancellationToken ct = default)
    {
        MarkupPushReport total = new();
        // The sheet list is read under the lock and then released, because PushAsync takes the
        // lock itself.
        foreach (int sheet in await Exclusive(() => _store.AllOps().Select(o => o.SheetRevisionId).Distinct().OrderBy(s => s).ToList()))
        {
            MarkupPushReport report = await PushAsync(sheet, ct);
            total.Add(report);
            if (report.AuthRequired) break;
        }
        return total;
    }

    /// <summary>
    /// Push one sheet's ops, oldest first, in batches. Each batch's answer clears or holds it
    /// individually; transport failure ends the run, since every remaining batch would fail the
    /// same way.
    /// </summary>
    public async Task<MarkupPushReport> PushAsync(int sheet, CancellationToken ct = default)
    {
        MarkupPushReport report = new();
        int round = 0;
        // There are at most 1000 rounds per call. Together with the per-round batch limit, this
        // bounds a single push even if ops keep becoming due.
        while (round < 1000)
        {
            round++;
            List<MarkupOp> inflight = await Exclusive(() =>
            {
                // A sheet put in single mode stays there for the life of this instance. Every
                // batch for it then holds one op.
                int limit = _singleMode.Contains(sheet) ? 1 : MarkupOutboxRules.MaxBatch;
                List<MarkupOp> list = MarkupOutboxRules.SelectBatch(_store.AllOps(), sheet, _now(), limit)
                    .Select(o => o with { State = MarkupOpState.Inflight, Attempts = o.Attempts + 1 }).ToList();
                _store.PutOps(list);
                return list;
            });
            if (inflight.Count == 0) break;
            report.Sent += inflight.Count;

            JsonObject body = new()
            {
                ["ops"] = new JsonArray(inflight.Select(MarkupOutboxRules.Wire).ToArray()),
                ["client_id"] = _clientId,
                ["device_id"] = _deviceId,
            };
            MarkupHttpResult res;
            // Cancellation is not caught, so the ops stay Inflight until RecoverAsync returns them
            // to Pending.
            try { res = await _transport.PushAsync(sheet, body, ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // No connection: everything sent goes back to waiting, with real backoff.
                res = new MarkupHttpResult(0, new JsonObject { ["message"] = e.Message });
            }

            // The whole response is applied under one lock, so readers never see a half-applied
            // batch.
            bool keepGoing = await Exclusive(() => ApplyResponse(sheet, inflight, res, report));
            if (!keepGoing) break;
        }
        return report;
    }

    private void BackOff(IEnumerable<MarkupOp> ops, string message)
    {
        double at = _now();
        _store.PutOps(ops.Select(o => o with
        {
            State = MarkupOpState.Pending,
            LastError = message,
            NextAttemptAt = at + MarkupOutboxRules.Backoff(o.Attempts, _random()),
        }));
    }

    /// <summary>Apply one answer to the ops that produced it. Returns true to keep pushing.</summary>
    private bool ApplyResponse(int sheet, List<MarkupOp> sent, MarkupHttpResult res, MarkupPushReport report)
    {
        string message = MarkupOutboxRules.Str(res.Body?["message"]) ?? $"Request failed ({res.Status})";

        // Case order matters. The specific 401 and 404 cases must come before the catch-all
        // not-200 case, and any 200 falls through to the per-op results.
        switch (res.Status)
        {
            case 0: // transport error: timeout or no connection
            case >= 500: // server error: keep and retry later
                BackOff(sent, res.Status == 0 ? "No connection" : message);
                report.RetryLater = true;
                return false;

            case 408 or 429: // timeout / rate limit: the same work later, not now
                BackOff(sent, message);
                report.RetryLater = true;
                return false;

            case 401:
                // The session lapsed: put it back exactly as queued so nothing duplicates after
                // re-auth, and wait for the next sign-in.
                _store.PutOps(sent.Select(o => o with
                {
                    State = MarkupOpState.Pending,
                    Attempts = o.Attempts - 1,
                    LastError = message,
                }));
                report.AuthRequired = true;
                return false;

            case 404:
                // A 404 rejects the whole batch for a person to decide. Later batches are not
                // tried.
                _store.PutOps(sent.Select(o => o with
                {
                    State = MarkupOpState.Rejected,
                    LastError = message,
                    Server = new MarkupServerInfo { Status = "not_found", Message = message },
                }));
                report.Rejected += sent.Count;
                return false;

            case not 200:
                if (sent.Count > 1)
                {
                    // The batch was refused as a whole: send the rest one at a time from here on.
                    _singleMode.Add(sheet);
                    // Attempts is decremented for the same reason as in the 401 case. Returning
                    // true retries these same ops at once, now one per request.
                    _store.PutOps(sent.Select(o => o with { State = MarkupOpState.Pending, Attempts = o.Attempts - 1 }));
                }
                else
                {
                    // A single op refused on its own is final for that op, and the push moves on
                    // to the next one.
                    _store.PutOps(sent.Select(o => o with
                    {
                        State = MarkupOpState.Rejected,
                        LastError = message,
                        Server = new MarkupServerInfo { Status = "error", Message = message },
                    }));
                    report.Rejected += sent.Count;
                }
                return true;
        }

        // Results are matched to ops by position. A missing uuid is accepted as a match, and only
        // a differing uuid counts as a mismatch.
        JsonArray results = res.Body?["results"] as JsonArray ?? [];
        for (int i = 0; i < sent.Count; i++)
        {
            MarkupOp op = sent[i];
            JsonObject? r = i < results.Count ? results[i] as JsonObject : null;
            string? uuid = MarkupOutboxRules.Str(r?["uuid"]);
            if (r is null || (!string.IsNullOrEmpty(uuid) && uuid != op.Uuid))
            {
                // No (or misaligned) answer for this op: leave it holding rather than guessing.
                BackOff([op], "The server's answer did not match the changes sent.");
                report.RetryLater = true;
                continue;
            }
            ApplyResult(op, r, report);
        }
        return true;
    }

    private void ApplyResult(MarkupOp op, JsonObject r, MarkupPushReport report)
    {
        string status = MarkupOutboxRules.Str(r["status"]) ?? "error";
        JsonObject? markup = r["markup"] as JsonObject;
        int? version = MarkupOutboxRules.Int(r["write_version"]);
        string message = MarkupOutboxRules.Str(r["message"]) ?? "";

        // A conflict whose server content already equals this update is treated as accepted: there
        // is nothing left for a person to decide. A "gone" counts as success only for a Delete.
        if (status == "ok" || (status == "gone" && op.Kind == MarkupOpKind.Delete)
            || (status == "conflict" && op.Kind == MarkupOpKind.Update && MarkupOutboxRules.SameContent(op.Object, markup)))
        {
            report.Ok++;
            // A "gone" answer carries no version or markup to keep, so the local entry is settled
            // without them.
            Settle(op, status == "gone" ? null : version, status == "gone" ? null : markup);
            return;
        }

        switch (status)
        {
            case "conflict":
                report.Conflicts++;
                // The local object is kept as mine. Only the server copy and version are replaced,
                // for the decision dialog to compare.
                LocalMarkup? conflicted = _store.Markup(op.SheetRevisionId, op.Uuid);
                if (conflicted is not null)
                    _store.PutMarkups(conflicted with { ServerVersion = version, ServerObject = markup });
                _store.PutOps(op with
                {
                    State = MarkupOpState.Conflict,
                    Server = new MarkupServerInfo { Markup = markup, WriteVersion = version, Message = message },
                });
                break;

            case "superseded":
                report.Superseded++;
                CarriedTo? carried = null;
                if (r["carried_to"] is JsonObject t && MarkupOutboxRules.Str(t["uuid"]) is { } newUuid)
                    carried = new CarriedTo(newUuid, MarkupOutboxRules.Int(t["write_version"]) ?? 1, t["markup"] as JsonObject);
                _store.PutOps(op with
                {
                    State = MarkupOpState.Superseded,
                    Server = new MarkupServerInfo
                    {
                        CurrentSheetRevisionId = MarkupOutboxRules.Int(r["current_sheet_revision_id"]),
                        Reason = MarkupOutboxRules.Str(r["reason"]) ?? "superseded",
                        CarriedTo = carried,
                        Message = message,
                    },
                });
                break;

            default:
                // Any other status: the server refused this op.
                report.Rejected++;
                _store.PutOps(op with { State = MarkupOpState.Rejected, Server = new MarkupServerInfo { Status = status, Message = message } });
                break;
        }
    }

    /// <summary>Clear a sent op away. Later work on the same markup survives and rebases onto what came back.</summary>
    private void Settle(MarkupOp op, int? version, JsonObject? markup)
    {
        // The settled op is deleted first, so the later ops found here are exactly the follow-up
        // edits on the same markup.
        _store.DeleteOps(op.Seq);
        List<MarkupOp> later = OpsOf(op.SheetRevisionId).Where(o => o.Uuid == op.Uuid && o.Seq > op.Seq).ToList();

        if (op.Kind == MarkupOpKind.Delete)
        {
            // The local entry is removed only when no newer op exists. A newer op means the markup
            // was edited again after the delete was sent.
            if (later.Count == 0) _store.DeleteMarkups(op.SheetRevisionId, [op.Uuid]);
            return;
        }

        // Later ops are rebased onto the version this send produced. Otherwise they would carry a
        // base the server has already moved past and come back as conflicts.
        if (version is int v && later.Count > 0)
            _store.PutOps(later.Select(o => o with { BaseVersion = v })); // the newest send's base was just overwritten

        LocalMarkup? current = _store.Markup(op.SheetRevisionId, op.Uuid);
        // With no later work, the server's answer becomes the local object. With later work, the
        // local object holds newer edits and is kept, with the server answer as a fallback.
        JsonObject? result = later.Count == 0 ? markup ?? current?.Object : current?.Object ?? markup;
        if (result is null) return;

        JsonObject cached = (JsonObject)result.DeepClone();
        // The pending comment is stripped from what is stored once the op settles.
        cached.Remove("pending_comment");
        _store.PutMarkups(new LocalMarkup(
            op.SheetRevisionId, op.Uuid, cached,
            version ?? current?.ServerVersion,
            markup ?? current?.ServerObject));
    }

    // ---- pulling --------------------------------------------------------------------------------

    /// <summary>
    /// Mirror one sheet's markups into the local store. An incremental pull overlays the returned
    /// markups and applies `deleted`; a first pull walks every page before committing, and a reset
    /// drops the local markups the server did not send back.
    /// </summary>
    public async Task<bool> PullAsync(int sheet, CancellationToken ct = default)
    {
        // A null cursor means nothing has been pulled yet, so the first pull starts at page offset
        // 0 instead of asking for changes.
        string? since = await Exclusive(() => _store.Cursor(sheet));
        MarkupHttpResult res;
        try
        {
            res = since is null
                ? await _transport.PullPageAsync(sheet, 0, ct)
                : await _transport.PullAsync(sheet, since, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
        if (res.Status != 200 || res.Body is not JsonObject body) return false;

        if (since is null)
        {
            // A first pull carries the whole visible set, so every further page is walked before
            // anything is committed: a failure part-way must not discard the earlier pages. The walk
            // runs outside the lock so it does not hold everyone else up.
            JsonArray all = body["markups"] as JsonArray ?? [];
            List<JsonNode?> pulled = all.Select(n => n?.DeepClone()).ToList();
            // Without a total, the first page is taken as the whole set.
            int total = MarkupOutboxRules.Int(body["total"]) ?? pulled.Count;
            while (pulled.Count < total)
            {
                MarkupHttpResult pageRes;
                try { pageRes = await _transport.PullPageAsync(sheet, pulled.Count, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { return false; }
                // An empty page also aborts the walk. Otherwise a shorter set than the announced
                // total would loop forever.
                if (pageRes.Status != 200 || pageRes.Body?["markups"] is not JsonArray page || page.Count == 0)
                    return false; // abort rather than commit a partial snapshot
                pulled.AddRange(page.Select(n => n?.DeepClone()));
            }
            body["markups"] = new JsonArray(pulled.ToArray());
        }

        await Exclusive(() =>
        {
            // Markups with queued ops keep their local object: only the server copy is refreshed,
            // and the server never deletes them from under the queued work.
            HashSet<string> busy = OpsOf(sheet).Select(o => o.Uuid).ToHashSet();

            JsonArray changed = body["markups"] as JsonArray ?? [];
            List<LocalMarkup> markups = new();
            foreach (JsonObject m in changed.OfType<JsonObject>())
            {
                string? uuid = MarkupOutboxRules.Str(m["id"]);
                if (string.IsNullOrEmpty(uuid)) continue;
                int? version = MarkupOutboxRules.Int(m["write_version"]);
                if (busy.Contains(uuid))
                {
                    LocalMarkup? ours = _store.Markup(sheet, uuid);
                    // The server version already stored is kept when present. The queued ops were
                    // based on it, and taking the newer pulled version would hide a conflict.
                    if (ours is not null) markups.Add(ours with { ServerObject = m, ServerVersion = ours.ServerVersion ?? version });
                    continue;
                }
                markups.Add(new LocalMarkup(sheet, uuid, m, version, m));
            }
            _store.PutMarkups(markups);

            JsonArray deleted = body["deleted"] as JsonArray ?? [];
            // A markup with queued ops is never deleted by a pull, even if the server lists it as
            // deleted.
            HashSet<string> gone = deleted.Select(MarkupOutboxRules.Str).OfType<string>()
                .Where(u => !busy.Contains(u)).ToHashSet();
            if (body["reset"] is JsonValue v && v.TryGetValue(out bool reset) && reset)
            {
                // Anything the reset did not send back is gone, busy ones excepted.
                HashSet<string> returned = changed.OfType<JsonObject>().Select(m => MarkupOutboxRules.Str(m["id"]))
                    .OfType<string>().ToHashSet();
                foreach (LocalMarkup m in _store.Markups(sheet))
                    if (!returned.Contains(m.Uuid) && !busy.Contains(m.Uuid)) gone.Add(m.Uuid);
            }
            _store.DeleteMarkups(sheet, gone);

            // The cursor advances only after the markups are committed. A failed pull then repeats
            // from the old point.
            if (MarkupOutboxRules.Str(body["server_time"]) is { Length: > 0 } time)
                _store.SetCursor(sheet, time);
        });
        return true;
    }

    /// <summary>Full bidirectional sync: push everything pending, then pull every touched sheet from the server.</summary>
    public async Task<MarkupPushReport> SyncAsync(IEnumerable<int>? alsoPull = null, CancellationToken ct = default)
    {
        // Sheets are collected before the push, because accepted ops are removed and their sheets
        // would otherwise not be pulled.
        HashSet<int> touched = await Exclusive(() => _store.AllOps().Select(o => o.SheetRevisionId).ToHashSet());
        MarkupPushReport report = await PushAllAsync(ct);
        if (report.AuthRequired) return report;

        // Sheets are collected again after the push to catch ops recorded while it ran.
        touched.UnionWith(await Exclusive(() => _store.AllOps().Select(o => o.SheetRevisionId).ToList()));
        if (alsoPull is not null) touched.UnionWith(alsoPull);
        foreach (int sheet in touched.OrderBy(s => s)) await PullAsync(sheet, ct);
        return report;
    }

    // ---- decisions ------------------------------------------------------------------------------

    /// <summary>Apply a decision to one queued op. Returns the markup uuid to show afterwards, or null when nothing could be done.</summary>
    public Task<string?> DecideAsync(int seq, MarkupDecision decision) =>
        Exclusive(() => Decide(seq, decision));

    private string? Decide(int seq, MarkupDecision decision)
    {
        MarkupOp? op = _store.AllOps().FirstOrDefault(o => o.Seq == seq);
        if (op is null) return null;

        // A comment has no state to reconcile, so any decision on it simply drops it.
        if (op.Kind == MarkupOpKind.Comment)
        {
            _store.DeleteOps(op.Seq);
            return op.Uuid;
        }

        // Everything queued for this markup from the contested op onwards says something about a
        // state the server no longer has: the op itself and any edits made after it.
        List<MarkupOp> later = OpsOf(op.SheetRevisionId)
            .Where(o => o.Uuid == op.Uuid && o.Seq >= op.Seq && o.Kind != MarkupOpKind.Comment).ToList();
        LocalMarkup? current = _store.Markup(op.SheetRevisionId, op.Uuid);
        JsonObject? mine = current?.Object ?? op.Object;

        switch (decision)
        {
            case MarkupDecision.KeepMine:
            {
                // Queue mine again over the server's version. It carries the version the server
                // reported, so the retry is accepted and rewrites everything.
                if (op.State != MarkupOpState.Conflict) return op.Uuid;
                // Only this op is re-queued. Later edits stay queued behind it, and Attempts and
                // NextAttemptAt are reset so it is sent on the next push.
                _store.PutOps(op with
                {
                    State = MarkupOpState.Pending,
                    Attempts = 0,
                    NextAttemptAt = 0,
                    BaseVersion = op.Server?.WriteVersion ?? op.BaseVersion,
                    Server = null,
                    LastError = null,
                });
                return op.Uuid;
            }

            case MarkupDecision.KeepServer:
            {
                _store.DeleteOps(later.Select(o => o.Seq));
                JsonObject? theirs = op.Server?.Markup ?? current?.ServerObject;
                if (theirs is not null)
                    _store.PutMarkups(new LocalMarkup(op.SheetRevisionId, op.Uuid, theirs,
                        op.Server?.WriteVersion ?? current?.ServerVersion, theirs));
                else
                    _store.DeleteMarkups(op.SheetRevisionId, [op.Uuid]);
                return op.Uuid;
            }

            case MarkupDecision.KeepBoth:
            case MarkupDecision.SaveAsCopy:
            {
                // The server's version is kept as it is; mine becomes a copy of the markup queued
                // under a new uuid, attached to the sheet it belongs on now.
                if (mine is null || op.Kind == MarkupOpKind.Delete)
                    return Decide(seq, MarkupDecision.KeepServer); // nothing of mine left to copy

                // A superseded op's copy goes to the sheet the server now names. Any other op's
                // copy stays on its own sheet.
                int? target = op.State == MarkupOpState.Superseded ? op.Server?.CurrentSheetRevisionId : op.SheetRevisionId;
                if (target is not int sheet) return null;
                // The private Decide is called directly because the lock is already held.
                Decide(seq, MarkupDecision.KeepServer);

                string copyUuid = Guid.NewGuid().ToString();
                JsonObject copy = MarkupOutboxRules.Clean(mine, copyUuid);
                _store.PutMarkups(new LocalMarkup(sheet, copyUuid, copy, null, null));
                _store.PutOps(NewOp(sheet, copyUuid, MarkupOpKind.Create, copy, carriedFrom: op.Uuid,
                    retargetFrom: sheet == op.SheetRevisionId ? null : op.SheetRevisionId));
                return copyUuid;
            }

            case MarkupDecision.Retarget:
            {
                if (op.State != MarkupOpState.Superseded) return op.Uuid;
                if (op.Server?.CurrentSheetRevisionId is not int target) return null;
                CarriedTo? carried = op.Server.CarriedTo;

                _store.DeleteOps(later.Select(o => o.Seq));
                _store.DeleteMarkups(op.SheetRevisionId, [op.Uuid]);
                // The newest queued op shows whether this device's last word on the markup was a
                // delete.
                if (later[^1].Kind == MarkupOpKind.Delete)
                {
                    // Deleted on this device: move the delete itself onto the carried markup.
                    if (carried is not null)
                    {
                        _store.PutOps(NewOp(target, carried.Uuid, MarkupOpKind.Delete, baseVersion: carried.WriteVersion));
                        _store.DeleteMarkups(target, [carried.Uuid]);
                    }
                    return carried?.Uuid;
                }

                if (carried is not null && op.Kind != MarkupOpKind.Delete && mine is not null)
                {
                    // The server carried this one markup; mine joins it under the uuid it has now,
                    // over its version — the next send overwrites the carried content, so nothing
                    // duplicates on the newer sheet.
                    JsonObject onto = MarkupOutboxRules.Clean(mine, carried.Uuid);
                    // The carried markup's version is taken as the base, so the next send replaces
                    // the carried content instead of conflicting with it.
                    _store.PutMarkups(new LocalMarkup(target, carried.Uuid, onto, carried.WriteVersion, carried.Markup));
                    _store.PutOps(NewOp(target, carried.Uuid, MarkupOpKind.Update, onto,
                        baseVersion: carried.WriteVersion, retargetFrom: op.SheetRevisionId));
                    return carried.Uuid;
                }

                if (mine is null) return null;
                string copyUuid = Guid.NewGuid().ToString();
                JsonObject copy = MarkupOutboxRules.Clean(mine, copyUuid);
                _store.PutMarkups(new LocalMarkup(target, copyUuid, copy, null, null));
                _store.PutOps(NewOp(target, copyUuid, MarkupOpKind.Create, copy, retargetFrom: op.SheetRevisionId));
                return copyUuid;
            }

            default: // dismiss
            {
                _store.DeleteOps(later.Select(o => o.Seq));
                // A dismissed delete restores the server copy it carried, so the markup reappears.
                JsonObject? theirs = current?.ServerObject ?? (op.Kind == MarkupOpKind.Delete ? op.Object : null);
                if (theirs is not null)
                    _store.PutMarkups(new LocalMarkup(op.SheetRevisionId, op.Uuid, theirs,
                        current?.ServerVersion ?? op.BaseVersion, theirs));
                else
                    _store.DeleteMarkups(op.SheetRevisionId, [op.Uuid]);
                return op.Uuid;
            }
        }
    }

    /// <summary>
    /// Moves every superseded edit onto its carried-forward markup, one retarget decision at a time.
    /// Returns how many ops moved.
    /// </summary>
    public Task<int> RetargetAllAsync() => Exclusive(() =>
    {
        int moved = 0;
        // The first superseded op is re-read after every decision, since a retarget also removes
        // later ops on the same markup.
        while (OpsOf().FirstOrDefault(o => o.State == MarkupOpState.Superseded && o.Server?.CurrentSheetRevisionId is not null) is { } op)
        {
            Decide(op.Seq, MarkupDecision.Retarget);
            moved++;
        }
        return moved;
    });
}
