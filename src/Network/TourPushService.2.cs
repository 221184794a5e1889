using MelbeNor.Persistence;

namespace MelbeNor.Network;

/// <summary>
/// The captured outcome of pushing a local tour to Odoo — the server's response plus whether it
/// created a brand-new tour.
/// </summary>
internal readonly record struct TourPushResult(RecordedTourCreateResponse Response, bool CreatedNew);

/// <summary>
/// Pushes a local tour to Odoo. Create when the stored id is absent or being forced; update when an
/// id exists, falling back to create (with a fresh payload) on a 404.
/// </summary>
internal static class TourPushService {
    internal static async Task<TourPushResult> PushAsync(
        IOdooApiClient api, ITourLocalStore store, string localId, int? odooTourId, bool forceCreate, CancellationToken ct = default) {
        // Forcing create ignores any stored id, so a new tour is created even when one already
        // exists.
        bool isCreate = forceCreate || !odooTourId.HasValue;
        var payload = await store.BuildCreateRequestAsync(localId, isCreate);

        if (!isCreate) {
            try {
                // Only a 404 falls back to create; any other failure reaches the caller.
                var updated = await api.UpdateRecordedTourAsync(odooTourId!.Value, payload, ct);
                return new TourPushResult(updated, false);
            } catch (OdooException ex) when (ex.StatusCode == 404) {
                // The id no longer exists in Odoo — rebuild the payload as a create.
                payload = await store.BuildCreateRequestAsync(localId, true);
            }
        }

        // Reached on a first push, a forced create or an update that hit 404, so CreatedNew is
        // always true here.
        var created = await api.CreateRecordedTourAsync(payload, ct);
        return new TourPushResult(created, true);
    }
}
