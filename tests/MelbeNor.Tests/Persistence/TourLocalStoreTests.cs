using System.IO.Compression;
using MelbeNor.Core.Privacy;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.Persistence;

[Collection(ProcessEnvironment.Name)]
public sealed class TourLocalStoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly TourLocalStore _store;

    public TourLocalStoreTests()
    {
        // The store's own seams: where workspaces and the canonical .foxtour files live.
        Environment.SetEnvironmentVariable("CALDAFEN_TOURS_ROOT", _dir["tours"]);
        Environment.SetEnvironmentVariable("CALDAFEN_SOPS_ROOT", _dir["sops"]);
        Directory.CreateDirectory(_dir["sops"]);
        _store = new TourLocalStore(new SettingsStore(_dir["settings.json"]), NullLogger<TourLocalStore>.Instance);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task A_recorder_payload_becomes_a_listed_sop_that_can_be_updated_and_marked_uploaded()
    {
        var meta = await _store.CreateAsync(new TourExportPayload
        {
            SessionUuid = "s", TourName = "Invoice",
            Steps = [new TourExportStep { DisplayType = "step", Content = "Click", StepUrl = "https://o/web#a" }],
        });

        // The steps came as text alone; they still go up with the tour.
        Assert.Equal(["Click"], (await _store.BuildCreateRequestAsync(meta.Id)).Steps.Select(s => s.Content));
        meta.Summary = "How to invoice";
        await _store.UpdateMetadataAsync(meta.Id, meta);
        await _store.MarkUploadedAsync(meta.Id, 41);

        var listed = Assert.Single(await _store.ListAllAsync());
        Assert.Equal(("Invoice", "How to invoice", 41, false), (listed.Name, listed.Summary, listed.OdooTourId, listed.PendingUpload));
        Assert.Equal("https://o/web#a", listed.Url);
        Assert.Empty(await _store.GetPendingUploadsAsync());
    }

    [Fact]
    public async Task A_push_directory_imports_with_its_shots_and_round_trips_through_a_foxtour()
    {
        var push = _dir["incoming"];
        Directory.CreateDirectory(Path.Combine(push, "originals"));
        File.WriteAllBytes(Path.Combine(push, "originals", "s00.png"), [1, 2, 3]);
        // The shape the browser host writes (camelCase, the extension's step objects).
        File.WriteAllText(Path.Combine(push, "metadata.json"), """
            {"pushId":"p1","url":"https://o/web","name":"Quotes","summary":"","description":"",
             "steps":[{"displayType":"line_section","content":"Start"},
                      {"shotId":"s00","displayType":"step","content":"Open quotes","stepUrl":"https://o/web#q","markerX":20},
                      {"shotId":"s00","displayType":"step","content":"New"}]}
            """);

        var meta = await _store.CreateFromPushDirAsync(push, personalDataCheckPending: true);

        Assert.Equal(["section", "browser"], meta.Shots.Select(s => s.KindRaw));
        Assert.NotEqual(meta.Shots[0].Id, new TourShot().Id);
        Assert.True(meta.Shots[1].PersonalDataCheckPending);
        Assert.Equal([20.0, 50.0], meta.Steps.Select(s => s.MarkerX));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(_store.GetShotImagePath(meta.Id, "s00")!));

        // While the personal-data check is pending, the SOP leaves neither as a file nor by upload.
        var export = _dir["shared.foxtour"];
        await Assert.ThrowsAsync<SopPersonalDataCheckPendingException>(() => _store.ExportAsFoxTourAsync(meta.Id, export));
        await Assert.ThrowsAsync<SopPersonalDataCheckPendingException>(() => _store.BuildCreateRequestAsync(meta.Id));
        Assert.False(File.Exists(export));

        meta.Shots[1].PersonalDataCheckPending = false;
        await _store.UpdateMetadataAsync(meta.Id, meta);
        await _store.ExportAsFoxTourAsync(meta.Id, export);
        var imported = await _store.ImportFoxTourAsync(export);
        Assert.Equal("Quotes (imported)", imported!.Name);
        Assert.Equal(2, imported.Steps.Count);
        Assert.Equal(2, (await _store.ListAllAsync()).Count);
        var request = await _store.BuildCreateRequestAsync(imported.Id, forCreate: true);
        Assert.Equal(["line_section", "step", "step"], request.Steps.Select(s => s.DisplayType));
        Assert.Equal(Convert.ToBase64String([1, 2, 3]), request.Steps[1].ScreenshotB64);
    }

    [Fact]
    public async Task A_second_sop_of_the_same_name_keeps_its_numbered_file_when_saved_again()
    {
        await _store.CreateAsync(new TourExportPayload { SessionUuid = "a", TourName = "Pay", Steps = [] });
        var second = await _store.CreateAsync(new TourExportPayload { SessionUuid = "b", TourName = "Pay", Steps = [] });

        await _store.UpdateMetadataAsync(second.Id, second);

        Assert.Equal("Pay 2.foxtour", Path.GetFileName(await _store.GetCanonicalFilePathAsync(second.Id)));
        Assert.Equal(2, Directory.GetFiles(_dir["sops"], "*.foxtour").Length);
    }

    [Fact]
    public async Task An_export_carries_the_covered_image_in_place_of_the_original()
    {
        var meta = await _store.CreateAsync(new TourExportPayload { SessionUuid = "s", TourName = "Pay", Steps = [] });
        meta.Shots.Add(new TourShot { Id = "s1", HasOriginal = true });
        await _store.UpdateMetadataAsync(meta.Id, meta);
        await _store.SaveOriginalByShotIdAsync(meta.Id, "s1", [1, 1]);
        await _store.SaveAnnotatedAsync(meta.Id, "s1", [2, 2]);
        await _store.SaveAnnotationStateAsync(meta.Id, "s1", """{"items":[{"t":"redact"}]}""");

        var export = _dir["pay.foxtour"];
        await _store.ExportAsFoxTourAsync(meta.Id, export);

        using var zip = ZipFile.OpenRead(export);
        using var original = new MemoryStream();
        zip.GetEntry("originals/s1.png")!.Open().CopyTo(original);
        Assert.Equal([2, 2], original.ToArray());
        Assert.Null(zip.GetEntry("annotation_state/s1.json"));
    }
}
