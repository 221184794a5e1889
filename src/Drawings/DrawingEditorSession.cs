using System.Text.Json.Nodes;

namespace MelbeNor.Drawings;

/// <summary>
/// One open sheet's side of the editor page's messages: the page's edits and comments go to the
/// outbox, and what comes back (the results, the markups shown, the changes pulled) goes to the
/// page as <see cref="DrawingEditorBridge"/> shapes it. The viewer window posts what this returns.
///
/// <para>Page to host: <c>{type:"edits", id, ops:[…]}</c> and <c>{type:"comment", id, uuid, body}</c>.
/// Host to page: <c>{type:"arrayEditsOutcome", id, results}</c>, <c>{type:"commentOutcome", id,
/// uuid, status, message?, markup?}</c> and <c>{type:"change", changed, deleted}</c>.</para>
/// </summary>
internal sealed class DrawingEditorSession(MarkupOutbox outbox, int sheet, int? userId, string userName)
{
    /// <summary>One message at a time, so a move sent right after its create is recorded after it.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlySet<string> _seen = new HashSet<string>();

    public int Sheet => sheet;

    /// <summary>The last push's report, for the viewer's status line.</summary>
    public MarkupPushReport? LastReport { get; private set; }

    /// <summary>The messages that answer one message from the page; none for a type it doesn't know.</summary>
    public Task<List<JsonObject>> HandleAsync(JsonObject message) => Serial<List<JsonObject>>(async () =>
    {
        switch (MarkupOutboxRules.Str(message["type"]))
        {
            case "edits":
                var ops = (message["ops"] as JsonArray ?? []).ToList();
                await outbox.RecordAsync(sheet, DrawingEditorBridge.EditorOps(ops));
                LastReport = await outbox.PushAsync(sheet);
                var (results, clear) = DrawingEditorBridge.Results(ops,
                    await outbox.LocalMarkupsAsync(sheet), await outbox.OpsAsync(sheet), userId, userName);
                foreach (var (seq, decision) in clear) await outbox.DecideAsync(seq, decision);
                // The change after the outcome brings back what a cleared op left in the store.
                return [new JsonObject { ["type"] = "arrayEditsOutcome", ["id"] = message["id"]?.DeepClone(), ["results"] = results },
                    await ChangeCoreAsync()];

            case "comment":
                var uuid = MarkupOutboxRules.Str(message["uuid"]) ?? "";
                await outbox.RecordAsync(sheet, [new EditorMarkupOp(MarkupOpKind.Comment, uuid,
                    new JsonObject { ["body"] = MarkupOutboxRules.Str(message["body"]) ?? "" })]);
                LastReport = await outbox.PushAsync(sheet);
                var (outcome, clearSeqs) = DrawingEditorBridge.CommentResult(uuid,
                    await outbox.LocalMarkupsAsync(sheet), await outbox.OpsAsync(sheet), userId, userName);
                foreach (var seq in clearSeqs) await outbox.DecideAsync(seq, MarkupDecision.Dismiss);
                outcome["type"] = "commentOutcome";
                outcome["id"] = message["id"]?.DeepClone();
                outcome["uuid"] = uuid;
                return [outcome];

            default:
                return [];
        }
    });

    /// <summary>Sends what waits, pulls this sheet, and returns the change for the page.</summary>
    public Task<JsonObject> SyncAsync() => Serial(async () =>
    {
        LastReport = await outbox.SyncAsync([sheet]);
        return await ChangeCoreAsync();
    });

    /// <summary>The markups as the page should now show them, against what it was last sent.</summary>
    public Task<JsonObject> ChangeAsync() => Serial(ChangeCoreAsync);

    /// <summary>This sheet's ops that wait for a person (OfflineMarkups.Describe words the choice).</summary>
    public async Task<List<MarkupOp>> NeedsDecisionAsync() =>
        (await outbox.NeedsDecisionAsync()).Where(o => o.SheetRevisionId == sheet).ToList();

    /// <summary>Applies the person's choice and returns the change for the page.</summary>
    public Task<JsonObject> DecideAsync(int seq, MarkupDecision decision) => Serial(async () =>
    {
        await outbox.DecideAsync(seq, decision);
        return await ChangeCoreAsync();
    });

    /// <summary>How many of this sheet's changes are not yet accepted by the server.</summary>
    public async Task<int> WaitingAsync() => (await outbox.OpsAsync(sheet)).Count;

    private async Task<JsonObject> ChangeCoreAsync()
    {
        var shown = DrawingEditorBridge.Shown(await outbox.LocalMarkupsAsync(sheet), await outbox.OpsAsync(sheet), userId, userName);
        var (result, seen) = DrawingEditorBridge.Change(shown, _seen);
        _seen = seen;
        result["type"] = "change";
        return result;
    }

    private async Task<T> Serial<T>(Func<Task<T>> work)
    {
        await _gate.WaitAsync();
        try { return await work(); }
        finally { _gate.Release(); }
    }
}
