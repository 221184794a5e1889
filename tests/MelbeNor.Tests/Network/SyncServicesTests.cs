using System.Security.Cryptography;
using System.Text.Json.Nodes;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.Network;

[Collection(ProcessEnvironment.Name)]
public sealed class SyncServicesTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>The client's transport, with the connection dropped once, as the test chooses.</summary>
    private sealed class Flaky(ISyncFileTransport inner) : ISyncFileTransport
    {
        public Func<int, bool> DropAfterPut { get; set; } = _ => false;
        private int _puts;

        public Task<SyncFileBeginResponse> BeginFileAsync(SyncFileBeginRequest request, CancellationToken ct = default) =>
            inner.BeginFileAsync(request, ct);

        public async Task<SyncFilePutResponse> PutFileChunkAsync(string uploadId, long offset, ReadOnlyMemory<byte> chunk, CancellationToken ct = default)
        {
            var answer = await inner.PutFileChunkAsync(uploadId, offset, chunk, ct);
            if (DropAfterPut(++_puts)) throw new HttpRequestException("connection reset");
            return answer;
        }
    }

    [Fact]
    public async Task An_interrupted_upload_resumes_where_the_server_stands()
    {
        var (_, _, api) = await server.SignInAsync();
        var transport = new Flaky(api);
        var uploader = new FileUploader(transport, new SyncUploadStore(server.Data[Guid.NewGuid().ToString()]));
        var png = new byte[200_000];
        RandomNumberGenerator.Fill(png);
        png[0] = 0x89; png[1] = (byte)'P'; png[2] = (byte)'N'; png[3] = (byte)'G';
        var file = uploader.Stage(png, "shot");

        // The second chunk reaches the server but its answer is lost: the client still thinks it
        // stands after the first chunk, and the server says otherwise on the next try.
        transport.DropAfterPut = n => n == 2;
        var first = await uploader.UploadAsync([file.Sha256], "tour");
        Assert.Equal(SyncUploadOutcome.Waiting, first.Outcome);
        Assert.Equal((SyncFileState.Pending, 65_536L), (uploader.Entry(file.Sha256)!.State, uploader.Entry(file.Sha256)!.Offset));

        transport.DropAfterPut = _ => false;
        var second = await uploader.UploadAsync([file.Sha256], "tour");
        Assert.Equal(SyncUploadOutcome.Complete, second.Outcome);
        Assert.Equal(SyncFileState.Complete, uploader.Entry(file.Sha256)!.State);
        Assert.Equal("complete", (await api.BeginFileAsync(new SyncFileBeginRequest(file.Sha256, png.Length, "image/png", "x", "photo", "original"))).Status);
    }

    [Fact]
    public async Task A_sop_is_pushed_by_fingerprint_updated_and_created_again_after_the_server_lost_it()
    {
        var (settings, _, api) = await server.SignInAsync();
        var tours = server.Tours(settings);
        var files = new SopFileSync(new FileUploader(api, new SyncUploadStore(server.Data[Guid.NewGuid().ToString()])),
            api.GetWhoAmIAsync, () => settings.ServerUrl + "|" + settings.Database, null);
        var engine = new SyncEngine(api, tours, new PendingDataStore(server.Data[Guid.NewGuid().ToString()]), settings, files, NullLogger<SyncEngine>.Instance);

        var push = server.Data["push"];
        Directory.CreateDirectory(Path.Combine(push, "originals"));
        byte[] shot = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        File.WriteAllBytes(Path.Combine(push, "originals", "s1.png"), shot);
        File.WriteAllText(Path.Combine(push, "metadata.json"),
            """{"name":"Expenses","steps":[{"shotId":"s1","displayType":"step","content":"Open"},{"shotId":"s1","displayType":"step","content":"Save"}]}""");
        var meta = await tours.CreateFromPushDirAsync(push);

        Assert.True(await files.ReadsFingerprintsAsync(default));
        Assert.Null(await engine.UploadTourAsync(meta.Id));
        var firstId = (await tours.LoadMetadataAsync(meta.Id))!.OdooTourId!.Value;
        var fetched = await api.GetRecordedTourAsync(firstId);
        Assert.Equal(["Open", "Save"], fetched.Steps.Select(s => s.Content));
        Assert.Equal(shot, await api.DownloadDataAsync(fetched.Steps[1].ScreenshotUrl!));

        var edited = (await tours.LoadMetadataAsync(meta.Id))!;
        edited.Name = "Expense claims";
        await tours.UpdateMetadataAsync(meta.Id, edited);
        Assert.Null(await engine.UploadTourAsync(meta.Id));
        Assert.Equal(firstId, (await tours.LoadMetadataAsync(meta.Id))!.OdooTourId);
        Assert.Equal("Expense claims", (await api.GetRecordedTourAsync(firstId)).Name);

        await api.DeleteRecordedTourAsync(firstId);
        Assert.Null(await engine.UploadTourAsync(meta.Id));
        var secondId = (await tours.LoadMetadataAsync(meta.Id))!.OdooTourId!.Value;
        Assert.NotEqual(firstId, secondId);
        Assert.Equal("Expense claims", (await api.GetRecordedTourAsync(secondId)).Name);
    }

    [Fact]
    public async Task The_engine_drains_the_pending_queue_into_the_uploads_in_the_background()
    {
        var (settings, _, api) = await server.SignInAsync();
        settings.ActivitySyncIntervalSeconds = 1;
        var pending = new PendingDataStore(server.Data[Guid.NewGuid().ToString()]);
        await pending.AppendActivitiesAsync([new ActivityEntry("Excel", "Budget.xlsx", "excel", null, null, 30, 60, "2026-12-15T08:00:00Z", "2026-12-15T08:01:00Z")]);
        await pending.AppendScreenshotAsync(new ScreenshotUploadRequest("local-1", "2026-12-15T08:00:30Z", "session", "AAAA"));
        var engine = new SyncEngine(api, new TourLocalStore(settings, NullLogger<TourLocalStore>.Instance), pending, settings,
            new SopFileSync(new FileUploader(api, new SyncUploadStore(server.Data[Guid.NewGuid().ToString()])), api.GetWhoAmIAsync, () => "", null),
            NullLogger<SyncEngine>.Instance);

        await engine.StartAsync(default);
        JsonNode? sent = null;
        for (var i = 0; i < 50 && ((sent?["activity"]?.AsArray().Count ?? 0) == 0 || (int?)sent?["screenshots"] == 0); i++)
        {
            await Task.Delay(100);
            sent = JsonNode.Parse((await api.ProxyAsync("/api/v1/activity", "GET", null)).BodyJson);
        }
        await engine.StopAsync(default);

        Assert.Contains(sent!["activity"]!.AsArray(), a => (string?)a!["app_name"] == "Excel" && (string?)a["window_title"] == "Budget.xlsx");
        Assert.True((int)sent["screenshots"]! >= 1);
        Assert.Empty(await pending.DrainActivitiesAsync());
        Assert.Empty(await pending.DrainScreenshotsAsync());
    }
}
