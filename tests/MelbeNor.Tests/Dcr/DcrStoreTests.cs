using MelbeNor.Dcr;
using MelbeNor.Network;

namespace MelbeNor.Tests.Dcr;

public class DcrStoreTests
{
    private sealed class Online : INetworkStatus
    {
        public bool IsOnline => true;
        public event Action<bool>? Changed { add { } remove { } }
    }

    /// <summary>A server whose add call lets the user edit the line while the call is out.</summary>
    private sealed class EditingServer(Func<DcrStore> store) : IDcrApi
    {
        public List<string> Updates { get; } = [];
        public string? StatusSeenByUpdate { get; private set; }

        public Task<DcrContextResponse> GetDcrContextAsync(CancellationToken ct = default) =>
            Task.FromResult(new DcrContextResponse([new DcrSite(3, "Depot"), new DcrSite(3, "Depot")], [new DcrCategory(1, "Work", null, null)]));

        public Task<DcrDetailEnvelope> CreateDcrDetailAsync(int siteId, string detailDate, CancellationToken ct = default) =>
            Task.FromResult(new DcrDetailEnvelope(90, new DcrDetailDto(90, "draft", siteId, detailDate, []), null));

        public Task<DcrLineAddResponse> AddDcrLineAsync(DcrLineAddRequest request, CancellationToken ct = default)
        {
            var line = store().PendingLines().Single();
            store().SaveLineEdit(line with { Title = "Poured slab (edited)" });
            return Task.FromResult(new DcrLineAddResponse(500, request.ClientUuid!, false));
        }

        public Task<DcrLineUpdateResponse> UpdateDcrLineAsync(DcrLineUpdateRequest request, CancellationToken ct = default)
        {
            Updates.Add(request.Title!);
            StatusSeenByUpdate = store().PendingLineUpdates().Single().SyncStatus;
            return Task.FromResult(new DcrLineUpdateResponse(request.LineId, ["title"]));
        }

        public Task<DcrDetailEnvelope> GetDcrTodayAsync(int siteId, string date, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<DcrPhotoUploadResponse> UploadDcrPhotoAsync(DcrPhotoUploadRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<DcrSubmitResponse> SubmitDcrDetailAsync(int detailId, CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_line_edited_while_its_send_is_in_flight_stays_pending_and_is_sent_again()
    {
        using var dir = new TempDir();
        var store = new DcrStore(dir.Path);
        var server = new EditingServer(() => store);
        var detail = new LocalDcrDetail { SiteId = 3, DetailDate = "2026-12-15" };
        store.SaveDetail(detail);
        store.SaveLineEdit(new LocalDcrLine { DetailLocalId = detail.LocalId, Title = "Poured slab", Sequence = store.NextSequence(detail.LocalId) });

        await new DcrSyncEngine(server, store, new Online()).SyncAsync();

        Assert.Equal(LocalDcrLine.StatusPending, server.StatusSeenByUpdate);
        Assert.Equal(["Poured slab (edited)"], server.Updates);
        var reopened = new DcrStore(dir.Path);
        var line = Assert.Single(reopened.Lines(detail.LocalId));
        Assert.Equal((500, LocalDcrLine.StatusSynced, 2), (line.OdooId, line.SyncStatus, line.Revision));
        Assert.Equal(90, reopened.Detail(detail.LocalId)!.OdooId);
        Assert.Equal([3], reopened.AllSites().Select(s => s.Id));
        Assert.True(reopened.RefDataAge() < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Refused_rows_leave_the_queue_and_only_unsent_rows_can_be_removed()
    {
        using var dir = new TempDir();
        var store = new DcrStore(dir.Path);
        var sent = new LocalDcrLine { DetailLocalId = "d", OdooId = 7, SyncStatus = LocalDcrLine.StatusSynced, Sequence = 10 };
        var refused = new LocalDcrLine { DetailLocalId = "d", Sequence = 20 };
        store.SaveLine(sent);
        store.SaveLine(refused);
        store.MarkLineError(refused.LocalId, "no");
        store.SavePhoto(new LocalDcrPhoto { LocalId = "p", DetailLocalId = "d", LocalPath = "/x.jpg" });

        Assert.Empty(store.PendingLines());
        Assert.Equal(30, store.NextSequence("d"));
        store.RemoveUnsentLine(sent.LocalId);
        store.RemoveUnsentLine(refused.LocalId);
        Assert.Equal([sent.LocalId], store.Lines("d").Select(l => l.LocalId));
        Assert.Equal("/x.jpg", store.RemoveUnsentPhoto("p"));
        Assert.Empty(store.Photos("d"));
    }
}
