using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using MelbeNor.Capture;
using MelbeNor.Core;
using MelbeNor.Ipc;
using MelbeNor.NativeMessaging;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.NativeMessaging;

[Collection(ProcessEnvironment.Name)]
public sealed class NativeMessagingHostTests(StandIn server) : IClassFixture<StandIn>, IDisposable
{
    private readonly GuiNmBridge _tray = new(NullLogger<GuiNmBridge>.Instance);

    public void Dispose() => _tray.Dispose();

    private sealed class Machine : IScreenCaptureManager, IActivityMonitor
    {
        public Task<byte[]> CaptureJpegAsync(int quality, CancellationToken ct = default) => Task.FromResult<byte[]>(null!);
        public Task<byte[]> CapturePngAsync(CancellationToken ct = default) => Task.FromResult<byte[]>(null!);
        public void StartPeriodicCapture(Func<byte[], Task> onCapture) { }
        public void StopPeriodicCapture() { }
        public void Start() { }
        public void Stop() { }
        public int GetActivityLevel() => 42;
    }

    private static byte[] Frame(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    private static List<JsonObject> Frames(MemoryStream output)
    {
        var bytes = output.ToArray();
        var frames = new List<JsonObject>();
        for (var at = 0; at + 4 <= bytes.Length;)
        {
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at));
            frames.Add((JsonObject)JsonNode.Parse(bytes.AsSpan(at + 4, length))!);
            at += 4 + length;
        }
        return frames;
    }

    /// <summary>Runs the host over the given frames until stdin ends, and answers what it wrote once <paramref name="until"/> holds.</summary>
    private static async Task<List<JsonObject>> RunAsync(NativeMessagingHost host, Func<List<JsonObject>, bool> until, params byte[][] input)
    {
        var output = new MemoryStream();
        await host.RunAsync(new MemoryStream(input.SelectMany(f => f).ToArray()), output, default);
        for (var i = 0; i < 100 && !until(Frames(output)); i++) await Task.Delay(50);
        return Frames(output);
    }

    private NativeMessagingHost Host(Connection? c = null, bool bridge = true)
    {
        var settings = c?.Settings ?? new SettingsStore(server.Data[Guid.NewGuid() + ".json"]);
        ICredentialStore credentials = c?.Credentials ?? new MemoryCredentials();
        var api = c?.Api ?? new OdooApiClient(settings, credentials, NullLogger<OdooApiClient>.Instance);
        var machine = new Machine();
        return new NativeMessagingHost(machine, machine, credentials, settings, api, NullLogger<NativeMessagingHost>.Instance)
        {
            Bridge = bridge ? new GuiNmBridge(NullLogger<GuiNmBridge>.Instance) : null,
        };
    }

    [Fact]
    public async Task Frames_are_answered_in_order_and_a_bad_or_oversized_frame_is_not()
    {
        var oversized = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(oversized, 17 * 1024 * 1024);

        var frames = await RunAsync(Host(bridge: false), _ => true,
            Frame("{not json"), Frame("""{"type":"no_such_message"}"""), Frame("""{"type":"request_activity_level"}"""),
            Frame("""{"type":"stop_tour_recording","session_id":"a\"b"}"""), Frame("""{"type":"chat_unsubscribe","channel_id":"x"}"""),
            oversized, Frame("""{"type":"request_activity_level"}"""));

        Assert.Equal(["activity_level_response", "tour_recording_stopped", "error"], frames.Select(f => (string)f["type"]!));
        Assert.Equal(42, (int)frames[0]["activity_level"]!);
        Assert.Equal("a\"b", (string)frames[1]["session_id"]!);
        Assert.Equal("chat_unsubscribe", (string)frames[2]["request_type"]!);
    }

    [Fact]
    public async Task The_tray_answers_the_connection_request_and_the_key_never_reaches_the_browser()
    {
        _tray.OnRequestCredentials(() => """{"type":"connection_response","connected":true,"server_url":"https://o.example","db":"prod","api_key":"secret","user_name":"Ana"}""");
        _tray.StartListening();

        var frames = await RunAsync(Host(), f => f.Count > 0, Frame("""{"type":"request_connection"}"""));

        var answer = Assert.Single(frames);
        Assert.Equal(("https://o.example", "prod"), ((string)answer["server_url"]!, (string)answer["db"]!));
        Assert.False(answer.ContainsKey("api_key"));
    }

    [Fact]
    public async Task An_api_request_reaches_the_server_and_a_refused_key_is_told_to_the_tray()
    {
        var rejected = new TaskCompletionSource();
        _tray.OnAuthRejected(() => rejected.TrySetResult());
        _tray.StartListening();
        var connection = await server.SignInAsync();

        var frames = await RunAsync(Host(connection), f => f.Count > 0,
            Frame("""{"type":"odoo_api_request","requestId":"r1","method":"GET","endpoint":"/jsonrpc/sop/categories"}"""));
        var ok = Assert.Single(frames);
        Assert.Equal(("r1", true, 200), ((string)ok["requestId"]!, (bool)ok["ok"]!, (int)ok["status"]!));
        Assert.Equal("Sales", (string)ok["body"]!["categories"]![0]!["name"]!);

        connection.Credentials.SaveApiKey("revoked");
        frames = await RunAsync(Host(connection), f => f.Count > 0,
            Frame("""{"type":"odoo_api_request","requestId":"r2","method":"GET","endpoint":"/jsonrpc/sop/categories"}"""));
        Assert.Equal(401, (int)Assert.Single(frames)["status"]!);
        await rejected.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_tour_pushed_step_by_step_is_handed_to_the_tray_and_imported_with_its_steps()
    {
        Environment.SetEnvironmentVariable("CALDAFEN_TOURS_ROOT", server.Data["tours"]);
        Environment.SetEnvironmentVariable("CALDAFEN_SOPS_ROOT", server.Data["sops"]);
        Directory.CreateDirectory(server.Data["sops"]);
        var ready = new TaskCompletionSource<string>();
        _tray.OnTourPushReady((_, path) => { ready.TrySetResult(path); return Task.CompletedTask; });
        _tray.StartListening();

        var frames = await RunAsync(Host(), f => f.Count >= 4,
            Frame("""{"type":"tour_record_begin","pushId":"p42"}"""),
            Frame("""{"type":"tour_record_step","pushId":"p42","step":{"shotId":"s1","stepClientId":"c1"}}"""),
            Frame("""{"type":"tour_record_step","pushId":"p42","step":{"shotId":"../x","stepClientId":"c2"}}"""),
            Frame("""
                {"type":"tour_record_finalize","pushId":"p42","startUrl":"https://o.example/odoo","tourMeta":{"name":"Leave request"},
                 "steps":[{"shotId":"s1","displayType":"step","content":"Open Time Off","stepUrl":"https://o.example/odoo/time-off"},
                          {"shotId":"s1","displayType":"step","content":"Click New","markerX":30}]}
                """));

        Assert.Equal([true, true, false, true], frames.Select(f => (bool)f["ok"]!));
        var store = new TourLocalStore(new SettingsStore(server.Data["tour-settings.json"]), NullLogger<TourLocalStore>.Instance);
        var meta = await store.CreateFromPushDirAsync(await ready.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("Leave request", meta.Name);
        Assert.Equal(["Open Time Off", "Click New"], meta.Steps.Select(s => s.Content));
        Assert.Equal(30, meta.Steps[1].MarkerX);
    }

    [Fact]
    public async Task A_watched_channel_message_on_the_bus_reaches_the_browser_as_a_chat_event()
    {
        var connection = await server.SignInAsync();
        // No cookies on this PC yet: the bus opens its own web session with the key and keeps it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", server.Data.Path);

        var output = new MemoryStream();
        await Host(connection, bridge: false).RunAsync(new MemoryStream(Frame("""{"type":"chat_subscribe","channel_id":5}""")), output, default);
        for (var i = 0; i < 100 && !Frames(output).Any(f => (bool?)f["connected"] == true); i++) await Task.Delay(50);
        await connection.Api.ProxyAsync("/api/v1/discuss/channel/9/post", "POST", new JsonObject { ["body"] = "elsewhere" });
        await connection.Api.ProxyAsync("/api/v1/discuss/channel/5/post", "POST", new JsonObject { ["body"] = "hello" });
        for (var i = 0; i < 100 && !Frames(output).Any(f => (string?)f["type"] == "chat_event"); i++) await Task.Delay(50);

        var chat = Assert.Single(Frames(output), f => (string?)f["type"] == "chat_event");
        Assert.Equal(5, (int)chat["channel_id"]!);
        Assert.NotNull(new PersistentCookieJar(NullLogger.Instance).Load().GetCookies(new Uri(server.Url))["session_id"]);
    }

    [Fact]
    public async Task A_bus_that_could_not_read_the_server_address_connects_once_it_is_set_right()
    {
        var connection = await server.SignInAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", server.Data.Path);
        var states = new List<OdooBusEvent>();
        using var bus = new OdooBusClient(connection.Settings, connection.Api, NullLogger.Instance,
            e => { lock (states) if (e.Kind == BusEventKind.BusState) states.Add(e); return Task.CompletedTask; });

        connection.Settings.ServerUrl = "not a url";
        await bus.SubscribeAsync(5);
        // The loop ends right after it tells that it is not connected.
        for (var i = 0; i < 100 && states.Count == 0; i++) await Task.Delay(50);
        await Task.Delay(100);
        connection.Settings.ServerUrl = server.Url;
        await bus.SubscribeAsync(6);
        for (var i = 0; i < 100 && !states.Any(e => e.Connected); i++) await Task.Delay(50);

        Assert.Equal([false, true], states.Select(e => e.Connected));
    }

    [Fact]
    public async Task A_second_instance_hands_files_windows_links_and_sign_in_callbacks_to_the_tray()
    {
        var got = new List<string>();
        var all = new TaskCompletionSource();
        void Got(string what) { lock (got) { got.Add(what); if (got.Count == 4) all.TrySetResult(); } }
        _tray.OnOpenFile(path => { Got("file " + path); return Task.CompletedTask; });
        _tray.OnOpenWindow(section => Got("window " + section));
        _tray.OnAuthCallback(url => { Got("auth " + url); return Task.CompletedTask; });
        _tray.OnConnect(link => Got("connect " + ConnectLink.ServerFrom(link)));
        _tray.StartListening();

        await GuiNmBridge.SendOpenFileAsync("/tmp/a.foxtour");
        await GuiNmBridge.SendOpenWindowAsync("settings");
        await GuiNmBridge.SendAuthCallbackAsync("caldafen-desktop://auth-callback?code=1&state=2");
        await GuiNmBridge.SendConnectAsync(ConnectLink.LinkForServer("odoo.example.com/"));
        await all.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(["auth caldafen-desktop://auth-callback?code=1&state=2", "connect https://odoo.example.com", "file /tmp/a.foxtour", "window settings"], got.Order());
    }
}
