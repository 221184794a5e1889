using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelbeNor.Drawings;

namespace MelbeNor.Tests.Drawings;

public class OfflineDrawingStoreTests
{
    private static (DrawingSheet Sheet, byte[] Pdf) Pdf(int id, int size)
    {
        var bytes = Encoding.ASCII.GetBytes("%PDF-" + new string('x', size - 5));
        return (Sheets.Make(id, "A-" + id, Convert.ToHexString(SHA256.HashData(bytes)), size), bytes);
    }

    [Fact]
    public async Task Sync_downloads_within_the_cap_checks_each_file_and_drops_sheets_no_longer_listed()
    {
        using var dir = new TempDir();
        var store = new OfflineDrawingStore(dir.Path);
        var (a, b, c, big) = (Pdf(1, 100), Pdf(2, 100), Pdf(3, 100), Pdf(4, 200));
        var served = new Dictionary<int, byte[]> { [1] = a.Pdf, [2] = b.Pdf, [3] = Encoding.ASCII.GetBytes("%PDF-tampered-file") };
        Task Download(DrawingSheet s, string dest, CancellationToken _) => File.WriteAllBytesAsync(dest, served[s.SheetRevisionId]);
        store.Pin(7, "Tower");

        Assert.True(store.NeedsDownload(7, new CurrentSetResponse(7, "g1", [a.Sheet], null)));
        var first = await store.SyncAsync(7, "Tower", new CurrentSetResponse(7, "g1", [a.Sheet, b.Sheet, c.Sheet, big.Sheet], null), 400, Download);

        Assert.Equal([3], first.Failed.Select(s => s.SheetRevisionId));
        Assert.Contains("1 left online", first.Summary);
        Assert.Equal([1, 2], store.Manifest(7)!.Entries.Select(e => e.SheetRevisionId));
        Assert.Equal(200, store.TotalBytes());

        var second = await store.SyncAsync(7, "Tower", new CurrentSetResponse(7, "g2", [b.Sheet], null), 0, Download);

        var entry = Assert.Single(store.Manifest(7)!.Entries);
        Assert.Equal(b.Pdf, File.ReadAllBytes(store.FilePath(7, entry)));
        Assert.Equal(["2-" + b.Sheet.Sha256[..12].ToLowerInvariant() + ".pdf", "manifest.json"],
            Directory.GetFiles(Path.Combine(dir.Path, "7")).Select(Path.GetFileName).Order());
        Assert.Empty(second.Failed);
        Assert.False(store.NeedsDownload(7, new CurrentSetResponse(7, "g2", [b.Sheet], null)));
        Assert.Equal("g2", store.AllManifests().Single().GeneratedAt);

        store.Unpin(7);
        Assert.Empty(store.AllManifests());
    }

    [Fact]
    public void Server_keys_are_folder_safe_and_distinct_per_database()
    {
        var a = OfflineDrawingStore.ServerKey("https://odoo.example.com/", "prod");
        Assert.Equal(a, OfflineDrawingStore.ServerKey("https://odoo.example.com", "prod"));
        Assert.NotEqual(a, OfflineDrawingStore.ServerKey("https://odoo.example.com", "test"));
        Assert.DoesNotContain(a, c => Path.GetInvalidFileNameChars().Contains(c) || c == ':');
    }
}

public class MarkupOutboxStoreTests
{
    /// <summary>A server that answers each pushed op with a conflict the first time, then ok.</summary>
    private sealed class ConflictingServer : IMarkupTransport
    {
        public List<JsonObject> Pushed { get; } = [];

        public Task<MarkupHttpResult> PushAsync(int sheet, JsonObject body, CancellationToken ct = default)
        {
            Pushed.Add(body);
            var results = new JsonArray();
            foreach (var op in body["ops"]!.AsArray())
            {
                var uuid = (string)op!["uuid"]!;
                results.Add(Pushed.Count == 1
                    ? new JsonObject { ["uuid"] = uuid, ["status"] = "conflict", ["write_version"] = 4, ["markup"] = new JsonObject { ["id"] = uuid, ["color"] = "blue" } }
                    : new JsonObject { ["uuid"] = uuid, ["status"] = "ok", ["write_version"] = 5, ["markup"] = op["object"]!.DeepClone() });
            }
            return Task.FromResult(new MarkupHttpResult(200, new JsonObject { ["results"] = results }));
        }

        public Task<MarkupHttpResult> PullAsync(int sheet, string? since, CancellationToken ct = default) =>
            Task.FromResult(new MarkupHttpResult(200, new JsonObject { ["markups"] = new JsonArray(), ["deleted"] = new JsonArray() }));
    }

    [Fact]
    public async Task Recorded_markups_push_meet_a_conflict_and_the_decision_survives_a_new_store()
    {
        using var dir = new TempDir();
        var path = dir["markups.json"];
        var store = new JsonFileMarkupOutboxStore(path);
        var server = new ConflictingServer();
        var outbox = new MarkupOutbox(store, server, "test", store.DeviceId());

        await outbox.RecordAsync(9, [new EditorMarkupOp(MarkupOpKind.Update, "m1", new JsonObject { ["color"] = "red" })]);
        var report = await outbox.PushAsync(9);

        Assert.Equal(1, report.Conflicts);
        var conflict = Assert.Single(await outbox.NeedsDecisionAsync());
        Assert.Equal("m1", await outbox.DecideAsync(conflict.Seq, MarkupDecision.KeepMine));

        var reopened = new JsonFileMarkupOutboxStore(path);
        Assert.Equal(store.DeviceId(), reopened.DeviceId());
        var requeued = Assert.Single(reopened.AllOps());
        Assert.Equal((MarkupOpState.Pending, (int?)4), (requeued.State, requeued.BaseVersion));
        Assert.True(reopened.NextSeq() > requeued.Seq);

        var again = await new MarkupOutbox(reopened, server, "test", reopened.DeviceId()).PushAsync(9);
        Assert.Equal(1, again.Ok);
        Assert.Empty(new JsonFileMarkupOutboxStore(path).AllOps());
        Assert.Equal("red", (string)new JsonFileMarkupOutboxStore(path).Markup(9, "m1")!.Object["color"]!);
    }

    /// <summary>A server that calls the sheet of "v" voided, with no current revision, and refuses "r".</summary>
    private sealed class RefusingServer : IMarkupTransport
    {
        public Task<MarkupHttpResult> PushAsync(int sheet, JsonObject body, CancellationToken ct = default)
        {
            var results = new JsonArray();
            foreach (var op in body["ops"]!.AsArray())
                results.Add((string)op!["uuid"]! == "v"
                    ? new JsonObject { ["uuid"] = "v", ["status"] = "superseded", ["reason"] = "voided" }
                    : new JsonObject { ["uuid"] = (string)op["uuid"]!, ["status"] = "invalid", ["message"] = "no" });
            return Task.FromResult(new MarkupHttpResult(200, new JsonObject { ["results"] = results }));
        }

        public Task<MarkupHttpResult> PullAsync(int sheet, string? since, CancellationToken ct = default) =>
            Task.FromResult(new MarkupHttpResult(200, new JsonObject { ["markups"] = new JsonArray(), ["deleted"] = new JsonArray() }));
    }

    [Fact]
    public async Task A_voided_sheet_leaves_moving_all_at_rest_and_a_refused_markup_saved_as_a_copy_leaves_the_list()
    {
        using var dir = new TempDir();
        var store = new JsonFileMarkupOutboxStore(dir["markups.json"]);
        var outbox = new MarkupOutbox(store, new RefusingServer(), "test", store.DeviceId());
        await outbox.RecordAsync(9, [new EditorMarkupOp(MarkupOpKind.Update, "v", new JsonObject { ["color"] = "red" }),
                                     new EditorMarkupOp(MarkupOpKind.Update, "r", new JsonObject { ["color"] = "blue" })]);
        await outbox.PushAsync(9);

        Assert.Equal(0, await Task.Run(outbox.RetargetAllAsync).WaitAsync(TimeSpan.FromSeconds(5)));

        var refused = Assert.Single(await outbox.NeedsDecisionAsync(), o => o.Uuid == "r");
        var copy = await outbox.DecideAsync(refused.Seq, MarkupDecision.SaveAsCopy);

        Assert.Equal("v", Assert.Single(await outbox.NeedsDecisionAsync()).Uuid);
        Assert.Contains(await outbox.OpsAsync(9), o => o.Uuid == copy && o.State == MarkupOpState.Pending);
    }
}
