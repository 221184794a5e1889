using MelbeNor.Network;
using MelbeNor.UI.Sop;

namespace MelbeNor.Tests.Sop;

[Collection(ProcessEnvironment.Name)]
public sealed class TourServerImportTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task A_server_tour_arrives_with_its_section_shared_screenshots_and_markers()
    {
        var (settings, _, api) = await server.SignInAsync();
        var store = server.Tours(settings);
        byte[] first = [0x89, 1], second = [0x89, 2];
        var created = await api.CreateRecordedTourAsync(new RecordedTourCreateRequest("Expenses", "How to", "", 2, "https://o/web",
        [
            new RecordedTourStep { DisplayType = "line_section", Content = "Start" },
            new RecordedTourStep { Content = "Open", ScreenshotGroup = "a", ScreenshotB64 = Convert.ToBase64String(first), MarkerX = 20 },
            new RecordedTourStep { Content = "New", ScreenshotGroup = "a" },
            new RecordedTourStep { Content = "Save", ScreenshotGroup = "b", ScreenshotB64 = Convert.ToBase64String(second) },
        ]));

        var meta = await TourServerImport.ImportAsync(api, store, created.TourId);

        Assert.Equal((created.TourId, "Expenses", 2), (meta.OdooTourId, meta.Name, meta.CategoryId));
        Assert.Equal(["section", "browser", "browser"], meta.Shots.Select(s => s.KindRaw));
        Assert.Equal([meta.Shots[1].Id, meta.Shots[1].Id, meta.Shots[2].Id], meta.Steps.Select(s => s.ShotId));
        Assert.Equal(20, meta.Steps[0].MarkerX);
        Assert.Equal(second, File.ReadAllBytes(store.GetShotImagePath(meta.Id, meta.Shots[2].Id)!));
        Assert.Contains(created.TourId, TourServerImport.ImportedIds(await store.ListAllAsync()));
    }
}
