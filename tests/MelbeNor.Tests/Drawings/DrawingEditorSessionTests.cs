using System.Text.Json.Nodes;
using MelbeNor.Drawings;
using MelbeNor.Network;

namespace MelbeNor.Tests.Drawings;

/// <summary>The editor page's messages through the viewer's session, the outbox and the stand-in server.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class DrawingEditorSessionTests(StandIn server) : IClassFixture<StandIn>
{
    private async Task<DrawingEditorSession> OpenAsync(int sheet, bool signedIn = true)
    {
        var (settings, credentials, _) = await server.SignInAsync();
        var store = new JsonFileMarkupOutboxStore(server.Data[Guid.NewGuid() + "-markups.json"]);
        var transport = new MarkupHttpTransport(() => settings.ServerUrl, () => signedIn ? credentials.GetApiKey()! : "", () => settings.Database);
        return new DrawingEditorSession(new MarkupOutbox(store, transport, "test", store.DeviceId()), sheet, null, "Ann");
    }

    private static JsonObject Edit(int id, string op, string uuid, int? x = null) => new()
    {
        ["type"] = "edits",
        ["id"] = id,
        ["ops"] = new JsonArray(new JsonObject
        {
            ["op"] = op, ["uuid"] = uuid,
            ["object"] = x is null ? null : new JsonObject { ["type"] = "rect", ["page"] = 1, ["x"] = x },
        }),
    };

    [Fact]
    public async Task Edits_reach_the_server_come_back_as_results_and_reach_another_device_as_changes()
    {
        var a = await OpenAsync(1003);
        var b = await OpenAsync(1003);
        Assert.Empty((JsonArray)(await b.SyncAsync())["changed"]!);

        var replies = await a.HandleAsync(Edit(7, "create", "m1", 10));
        Assert.Equal(["arrayEditsOutcome", "change"], replies.Select(r => (string)r["type"]!));
        var result = replies[0]["results"]![0]!;
        Assert.Equal((7, "ok", 1, "Ann"), ((int)replies[0]["id"]!, (string)result["status"]!, (int)result["write_version"]!, (string)result["markup"]!["author_name"]!));

        var pulled = await b.SyncAsync();
        Assert.Equal(10, (int)pulled["changed"]![0]!["x"]!);

        await a.HandleAsync(Edit(8, "delete", "m1"));
        Assert.Equal("m1", (string)(await b.SyncAsync())["deleted"]![0]!);
    }

    [Fact]
    public async Task A_stale_move_meets_a_conflict_and_the_page_is_handed_the_server_version()
    {
        var a = await OpenAsync(1004);
        var b = await OpenAsync(1004);
        await a.HandleAsync(Edit(1, "create", "m2", 1));
        await b.SyncAsync();
        await a.HandleAsync(Edit(2, "update", "m2", 2));

        var replies = await b.HandleAsync(Edit(1, "update", "m2", 3));
        var result = replies[0]["results"]![0]!;
        Assert.Equal(("conflict", 2), ((string)result["status"]!, (int)result["markup"]!["x"]!));
        Assert.Equal(0, await b.WaitingAsync());
        Assert.Equal(2, (int)replies[1]["changed"]![0]!["x"]!);
    }

    [Fact]
    public async Task A_comment_on_a_markup_the_server_lacks_is_refused_and_dropped_while_one_on_a_known_markup_is_taken()
    {
        var a = await OpenAsync(1005);
        await a.HandleAsync(Edit(1, "create", "m3", 1));

        var taken = (await a.HandleAsync(new JsonObject { ["type"] = "comment", ["id"] = 2, ["uuid"] = "m3", ["body"] = "Check this" })).Single();
        Assert.Equal(("commentOutcome", "ok", "m3"), ((string)taken["type"]!, (string)taken["status"]!, (string)taken["uuid"]!));

        var refused = (await a.HandleAsync(new JsonObject { ["type"] = "comment", ["id"] = 3, ["uuid"] = "nobody", ["body"] = "?" })).Single();
        Assert.Equal("error", (string)refused["status"]!);
        Assert.Equal(0, await a.WaitingAsync());
    }

    [Fact]
    public async Task An_edit_made_without_a_connection_is_queued_and_shown_as_pending()
    {
        var offline = await OpenAsync(1006, signedIn: false);

        var replies = await offline.HandleAsync(Edit(1, "create", "m4", 5));
        var result = replies[0]["results"]![0]!;
        Assert.Equal(("queued", true), ((string)result["status"]!, (bool)result["markup"]!["pending"]!));
        Assert.Equal(1, await offline.WaitingAsync());
    }
}
