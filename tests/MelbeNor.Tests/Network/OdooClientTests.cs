using System.Text.Json.Nodes;
using MelbeNor.Core;
using MelbeNor.Core.Auth;
using MelbeNor.Dcr;
using MelbeNor.Drawings;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.Network;

[Collection(ProcessEnvironment.Name)]
public sealed class OdooClientTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task A_sign_in_code_is_exchanged_once_and_only_with_its_verifier()
    {
        var client = new OdooApiClient(new SettingsStore(server.Data["s.json"]), new MemoryCredentials(), NullLogger<OdooApiClient>.Instance);
        var code = await server.BrowserSignInAsync("right-verifier-right-verifier-right-verifier");

        var wrong = await Assert.ThrowsAsync<OdooException>(() => client.ExchangeAuthCodeAsync(server.Url + "/", "odoo", code, "wrong-verifier"));
        Assert.Equal(400, wrong.StatusCode);
        await Assert.ThrowsAsync<OdooException>(() => client.ExchangeAuthCodeAsync(server.Url, "odoo", code, "right-verifier-right-verifier-right-verifier"));

        var code2 = await server.BrowserSignInAsync("right-verifier-right-verifier-right-verifier");
        var result = await client.ExchangeAuthCodeAsync(server.Url + "/", "odoo", code2, "right-verifier-right-verifier-right-verifier");
        Assert.Equal((server.Url, "odoo", "Ana Demo"), (result.ServerUrl, result.Db, result.UserName));
        Assert.False(string.IsNullOrEmpty(result.ApiKey));
    }

    [Fact]
    public async Task The_sign_in_callback_logs_in_with_the_database_and_user_name_already_stored()
    {
        var settings = new SettingsStore(server.Data["callback.json"]);
        var credentials = new MemoryCredentials();
        var api = new OdooApiClient(settings, credentials, NullLogger<OdooApiClient>.Instance);
        var auth = new CaldafenAuthService(api, credentials, settings, NullLogger<CaldafenAuthService>.Instance);
        var session = new AuthSession(settings, credentials, new TrackingState());
        string? seen = null;
        session.Changed += () => seen = $"{session.IsLoggedIn} {settings.Database} {settings.ConnectedUserName}";
        // What BeginLogin keeps before it opens the browser.
        const string verifier = "callback-verifier-callback-verifier-callback";
        settings.Set("auth.pkce.state", "s");
        settings.Set("auth.pkce.verifier", verifier);
        settings.Set("auth.pkce.odooUrl", server.Url);
        var code = await server.BrowserSignInAsync(verifier);

        await auth.HandleCallbackAsync($"caldafen-desktop://auth-callback?code={Uri.EscapeDataString(code)}&state=s&db=odoo");

        Assert.Equal("True odoo Ana Demo", seen);
    }

    [Fact]
    public async Task The_proxy_refuses_what_is_not_a_server_path_and_reports_a_rejected_key()
    {
        var (settings, credentials, api) = await server.SignInAsync();
        var rejected = 0;
        api.AuthRejected += () => rejected++;

        Assert.Equal("invalid_endpoint", (await api.ProxyAsync("https://elsewhere.example/x", "GET", null)).Error);
        Assert.Equal("invalid_endpoint", (await api.ProxyAsync("/api/../secret", "GET", null)).Error);
        var ok = await api.ProxyAsync("/jsonrpc/sop/tags", "POST", new JsonObject { ["name"] = "Safety" });
        Assert.True(ok.Ok);
        Assert.Equal("Safety", (string?)JsonNode.Parse(ok.BodyJson)!["name"]);

        credentials.SaveApiKey("revoked");
        var refused = await api.ProxyAsync("/api/v1/config", "GET", null);
        Assert.True(refused.KeyRejected);
        Assert.Equal(1, rejected);
        await Assert.ThrowsAsync<OdooException>(() => api.GetConfigAsync());
        Assert.Equal(2, rejected);

        credentials.DeleteApiKey();
        Assert.Equal("not_connected", (await api.ProxyAsync("/api/v1/config", "GET", null)).Error);
    }

    [Fact]
    public async Task Markups_push_and_pull_between_two_devices_and_a_stale_edit_meets_a_conflict()
    {
        var (settingsA, credentialsA, _) = await server.SignInAsync();
        var (settingsB, credentialsB, _) = await server.SignInAsync();
        MarkupOutbox Device(SettingsStore s, MemoryCredentials c, string name)
        {
            var store = new JsonFileMarkupOutboxStore(server.Data[name + "-markups.json"]);
            return new MarkupOutbox(store, new MarkupHttpTransport(() => s.ServerUrl, c.GetApiKey, () => s.Database), "test", store.DeviceId());
        }
        var a = Device(settingsA, credentialsA, Guid.NewGuid().ToString());
        var b = Device(settingsB, credentialsB, Guid.NewGuid().ToString());

        await a.RecordAsync(1001, [new EditorMarkupOp(MarkupOpKind.Create, "pin-1", new JsonObject { ["kind"] = "pin", ["x"] = 1 })]);
        Assert.Equal(1, (await a.PushAsync(1001)).Ok);
        Assert.True(await b.PullAsync(1001));
        Assert.Equal(1, (int)(await b.MarkupsForAsync(1001)).Single()["x"]!);

        await a.RecordAsync(1001, [new EditorMarkupOp(MarkupOpKind.Update, "pin-1", new JsonObject { ["kind"] = "pin", ["x"] = 2 })]);
        await a.PushAsync(1001);
        await b.RecordAsync(1001, [new EditorMarkupOp(MarkupOpKind.Update, "pin-1", new JsonObject { ["kind"] = "pin", ["x"] = 3 })]);
        Assert.Equal(1, (await b.PushAsync(1001)).Conflicts);

        var conflict = Assert.Single(await b.NeedsDecisionAsync());
        await b.DecideAsync(conflict.Seq, MarkupDecision.KeepMine);
        Assert.Equal(1, (await b.PushAsync(1001)).Ok);
        Assert.True(await a.PullAsync(1001));
        Assert.Equal(3, (int)(await a.MarkupsForAsync(1001)).Single()["x"]!);
    }

    [Fact]
    public async Task A_daily_report_written_offline_is_sent_then_submitted_once()
    {
        var (_, _, api) = await server.SignInAsync();
        var network = new Switch();
        var engine = new DcrSyncEngine(api, new DcrStore(server.Data[Guid.NewGuid().ToString()]), network);

        var day = await engine.LoadDayAsync(3, "2026-12-15");
        engine.Store.SaveLineEdit(new LocalDcrLine { DetailLocalId = day.LocalId, Title = "Formwork", Sequence = engine.Store.NextSequence(day.LocalId) });
        await engine.SyncAsync();
        Assert.Single(engine.Store.PendingLines());

        network.IsOnline = true;
        await engine.SyncAsync();
        Assert.Empty(engine.Store.PendingLines());
        Assert.Equal("Depot", engine.Store.AllSites().First(s => s.Id == 3).Name);
        var today = await api.GetDcrTodayAsync(3, "2026-12-15");
        Assert.Equal("Formwork", Assert.Single(today.AllLines).Title);

        Assert.True((await engine.SubmitAsync(day.LocalId)).Ok);
        Assert.Equal(LocalDcrDetail.StateSubmitted, engine.Store.Detail(day.LocalId)!.State);
        Assert.False((await engine.SubmitAsync(day.LocalId)).Ok);
        var again = await Assert.ThrowsAsync<OdooException>(() => api.SubmitDcrDetailAsync(today.ReportId!.Value));
        Assert.True(DcrErrors.IsRefusal(again));
    }

    private sealed class Switch : INetworkStatus
    {
        public bool IsOnline { get; set; }
        public event Action<bool>? Changed { add { } remove { } }
    }
}

/// <summary>The drawing set, against a server of its own that the test takes offline.</summary>
[Collection(ProcessEnvironment.Name)]
public sealed class DrawingSetTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task The_drawing_set_is_read_in_pages_and_a_download_that_is_not_a_pdf_is_refused()
    {
        var (_, _, api) = await server.SignInAsync();
        Assert.Equal("Tower A", Assert.Single(await api.GetDrawingProjectsAsync()).Name);

        var set = await api.GetCurrentSetAsync(7, useCache: false);
        Assert.Equal(232, set.Sheets.Select(s => s.SheetRevisionId).Distinct().Count());
        Assert.Equal(set.Sheets, (await api.GetCurrentSetAsync(7)).Sheets);
        Assert.True((await api.GetDrawingChangesAsync(7, set.GeneratedAt!)).IsEmpty);

        var dest = server.Data["sheet.pdf"];
        await api.DownloadSheetAsync(set.Sheets.First(s => s.DocumentNumber == "A-1"), dest);
        Assert.True(SheetFingerprint.Matches(dest, set.Sheets.First(s => s.DocumentNumber == "A-1").Sha256));

        var scan = set.Sheets.First(s => s.DocumentNumber == "E-1");
        await Assert.ThrowsAsync<OdooException>(() => api.DownloadSheetAsync(scan, server.Data["scan.pdf"]));
        Assert.False(File.Exists(server.Data["scan.pdf"]));
        Assert.False(set.Sheets.First(s => s.DocumentNumber == "M-1").HasFile);

        await server.StopAsync();
        Assert.Equal(set.Sheets, (await api.GetCurrentSetAsync(7)).Sheets);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCurrentSetAsync(7, useCache: false));
    }
}
