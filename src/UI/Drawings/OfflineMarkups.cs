using System.IO;
using MelbeNor.Drawings;
using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// Where offline-authored markups are kept while the server is unreachable, and how they are
/// sent once it is back.
///
/// One outbox per offline drawing root (server and database), shared by every drawing read from
/// there. The most recently opened outbox is cached.
/// </summary>
internal static class OfflineMarkups
{
    /// <summary>
    /// One lock guards both the cache check and the creation, so two callers asking at once share
    /// one outbox instead of each building a store on the same file.
    /// </summary>
    private static readonly object Gate = new();
    private static (string Root, MarkupOutbox Outbox, JsonFileMarkupOutboxStore Store, MarkupHttpTransport Transport)? _cached;

    /// <summary>
    /// Returns the outbox, its store and its transport for the server and database currently in
    /// settings. The cached set is reused while the offline drawing root stays the same.
    /// </summary>
    public static (MarkupOutbox Outbox, JsonFileMarkupOutboxStore Store, MarkupHttpTransport Transport) For(
        ISettingsStore settings, ICredentialStore credentials)
    {
        lock (Gate)
        {
            // The key is the offline drawing root derived from server and database; switching
            // either in settings yields a fresh outbox on the next call.
            var root = OfflineDrawingStore.DefaultRoot(settings.ServerUrl, settings.Database);
            if (_cached is { } cache && cache.Root == root)
                return (cache.Outbox, cache.Store, cache.Transport);

            // Every drawing under this root shares one markups file, so the queue survives
            // restarts and spans drawings.
            var store = new JsonFileMarkupOutboxStore(Path.Combine(root, "markups.json"));
            // A shutdown mid-send leaves markups claimed; return them to Pending on first open.
            store.PutOps(store.AllOps().Where(o => o.State == MarkupOpState.Inflight)
                .Select(o => o with { State = MarkupOpState.Pending }));
            // The transport reads server, key and database through delegates at send time, so
            // later settings changes reach requests without rebuilding it.
            var transport = new MarkupHttpTransport(
                () => settings.ServerUrl ?? string.Empty,
                credentials.GetApiKey,
                () => settings.Database,
                null);
            // The device id comes from the store, so it stays stable for as long as the markups
            // file exists.
            var outbox = new MarkupOutbox(store, transport, "melbenor-windows", store.DeviceId(), null, null);
            _cached = (root, outbox, store, transport);
            return (outbox, store, transport);
        }
    }

    /// <summary>
    /// Where the page is served from: the app's install folder, never the data root.
    /// </summary>
    public static string PageRoot => Path.Combine(AppContext.BaseDirectory, "Resources", "DrawingEditor");

    /// <summary>
    /// The conflict panel's question, in plain words, with the choices it offers.
    /// </summary>
    public static (string Headline, string Detail, (MarkupDecision Decision, string Label)[] Choices) Describe(
        MarkupOp op)
    {
        // Comments offer only Discard whatever their state, since no keep or copy choice is given
        // for them.
        if (op.Kind == MarkupOpKind.Comment)
            return ("Comment: not added", op.Server?.Message ?? op.LastError ?? "The server refused this comment.",
                new[] { (MarkupDecision.Dismiss, "Discard") });
        var what = op.Kind switch { MarkupOpKind.Create => "New markup", MarkupOpKind.Update => "Changed markup", _ => "Deleted markup" };
        switch (op.State)
        {
            // A Delete in conflict gets no Keep both, because there is no second version of a
            // deletion to keep.
            case MarkupOpState.Conflict:
                return ($"{what}: someone else changed it too", "Choose which version to keep. Nothing is lost until you choose.",
                    op.Kind == MarkupOpKind.Delete
                        ? new[] { (MarkupDecision.KeepMine, "Delete anyway"), (MarkupDecision.KeepServer, "Keep theirs") }
                        : new[] { (MarkupDecision.KeepMine, "Keep mine"), (MarkupDecision.KeepServer, "Keep theirs"), (MarkupDecision.KeepBoth, "Keep both") });
            case MarkupOpState.Superseded:
                // Retarget is offered only when the server named a current revision; without one
                // there is nowhere to move the markup.
                return op.Server?.CurrentSheetRevisionId is not null
                    ? ($"{what}: this sheet has a newer revision", "Move it to the current revision, or keep it on this PC for now.",
                        new[] { (MarkupDecision.Retarget, "Move to current revision"), (MarkupDecision.Dismiss, "Discard") })
                    : ($"{what}: this revision was voided", "There is no current revision to move it to. It stays on this PC until you discard it.",
                        new[] { (MarkupDecision.Dismiss, "Discard") });
            // Any other refused state lands here, including a server status of "gone".
            default:
                return (op.Server?.Status == "gone" ? $"{what}: deleted by someone else" : $"{what}: not saved",
                    op.Server?.Message ?? op.LastError ?? "The server refused this change.",
                    op.Kind == MarkupOpKind.Delete
                        ? new[] { (MarkupDecision.Dismiss, "Dismiss") }
                        : new[] { (MarkupDecision.SaveAsCopy, "Save as my own copy"), (MarkupDecision.Dismiss, "Discard") });
        }
    }
}
