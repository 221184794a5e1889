using System.Collections.Concurrent;
using MelbeNor.Persistence;

namespace MelbeNor.Network;

/// <summary>
/// CreatedNew is true whenever the create endpoint answered, including the create that follows a
/// 404 on update, so callers must start tracking the returned server id.
/// </summary>
internal readonly record struct TourPushResult(
    RecordedTourCreateResponse Response,
    bool CreatedNew);

/// <summary>
/// The tour-push algorithm every host shares: choose create vs update,
/// submit, and fall back to a fresh create when the server no longer
/// knows the tracked tour. Host adapters keep their own envelope
/// assembly, local-state updates, and status events — this is only the
/// transport decision.
/// </summary>
internal static class TourPushService
{
    // In-process per-tour lock (mirrors the extensions' per-tour async
    // chain): two concurrent pushes of the same tour — Finish racing the
    // collector's own flush — must not both take the create branch and
    // duplicate the tour.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TourLocks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// One semaphore per local id, with a count of 1, created on first use and never removed.
    /// PushAsync does not take it itself; callers hold it around the push.
    /// </summary>
    internal static SemaphoreSlim LockFor(string localId) =>
        TourLocks.GetOrAdd(localId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Create when no server id is tracked (or <paramref name="forceCreate"/>
    /// demands it — local-only → sync), update otherwise, with create
    /// fallback when the update 404s on a deleted server record.
    /// </summary>
    internal static async Task<TourPushResult> PushAsync(
        IOdooApiClient api,
        ITourLocalStore store,
        string localId,
        int? odooTourId,
        bool forceCreate,
        CancellationToken ct = default,
        SopFileSync? files = null)
    {
        // The update path runs only when a server id exists and no create is forced, so
        // odooTourId! below never dereferences null.
        bool isCreate = forceCreate || odooTourId is null;
        var payload = await store.BuildCreateRequestAsync(localId, isCreate);

        // Push by fingerprint only when the server reads fingerprints
        // (sopFileSync rolled out); otherwise the server sees exactly the
        // old base64 bodies.
        if (files is not null && await files.ReadsFingerprintsAsync(ct))
        {
            try
            {
                // Only the Unavailable reason falls back to the base64 push. Other SopFileSync
                // failures and server errors propagate to the caller.
                return await PushByFingerprintAsync(
                    api, store, files, localId, odooTourId, isCreate, payload, ct);
            }
            catch (SopFileSyncException e)
                when (e.Reason == SopFileSyncReason.Unavailable)
            {
                // Local bundle lost between prepare and save (shadow swept by
                // another process/host): don't ship a dead id the server can't
                // reconcile against its refs log. Rebuild as today's full push
                // — never a fingerprint-only body with nothing to retain.
                payload = await store.BuildCreateRequestAsync(localId, isCreate);
            }
        }

        var result = await PushBase64Async(api, store, localId, odooTourId, isCreate, payload, ct);
        // Runs only after the full-body push succeeds. When that push throws, the fingerprint
        // state for this tour is kept.
        if (files is not null) await files.ForgetAsync(localId);
        return result;
    }

    private static async Task<TourPushResult> PushBase64Async(
        IOdooApiClient api,
        ITourLocalStore store,
        string localId,
        int? odooTourId,
        bool isCreate,
        RecordedTourCreateRequest payload,
        CancellationToken ct)
    {
        if (!isCreate)
        {
            try
            {
                // Guarded by isCreate being false, which implies odooTourId is non-null.
                var updated = await api.UpdateRecordedTourAsync(odooTourId!.Value, payload, ct);
                return new TourPushResult(updated, CreatedNew: false);
            }
            catch (OdooException e) when (e.StatusCode == 404)
            {
                // Server no longer knows the tracked tour — create fresh.
                payload = await store.BuildCreateRequestAsync(localId, isCreate: true);
            }
        }

        // Reached for a first create or after a 404 on update; either way the payload is a create
        // request.
        var created = await api.CreateRecordedTourAsync(payload, ct);
        return new TourPushResult(created, CreatedNew: true);
    }

    // Fingerprint push with its OWN 404 fallback (a create retry resends
    // a freshly built create request, never a dead server file_id).
    private static async Task<TourPushResult> PushByFingerprintAsync(
        IOdooApiClient api,
        ITourLocalStore store,
        SopFileSync files,
        string localId,
        int? odooTourId,
        bool isCreate,
        RecordedTourCreateRequest payload,
        CancellationToken ct)
    {
        if (!isCreate)
        {
            try
            {
                // FileMissingOf lets SaveAsync recognise a server fileMissing error and retry by
                // retaining bodies.
                var updated = await files.SaveAsync(localId, payload,
                    (p, c) => api.UpdateRecordedTourAsync(odooTourId!.Value, p, c),
                    e => FileMissingOf(e), ct);
                return new TourPushResult(updated, CreatedNew: false);
            }
            catch (OdooException e) when (e.StatusCode == 404)
            {
                // Rebuilt as a create request so the fallback create carries no server file ids
                // tied to the vanished tour.
                payload = await store.BuildCreateRequestAsync(localId, isCreate: true);
            }
        }

        var created = await files.SaveAsync(localId, payload,
            (p, c) => api.CreateRecordedTourAsync(p, c),
            e => FileMissingOf(e), ct);
        return new TourPushResult(created, CreatedNew: true);
    }

    // fileMissing codes/keys of a thrown exception, null otherwise (feeds
    // SopFileSync's retain-retry classifier).
    internal static IReadOnlyList<string>? FileMissingOf(Exception ex)
    {
        // Only OdooException carries a status and body to inspect; anything else is not treated as
        // file-missing.
        if (ex is not OdooException e) return null;
        return SyncErrorBodies.FileMissing(e.StatusCode, e.Body);
    }
}
