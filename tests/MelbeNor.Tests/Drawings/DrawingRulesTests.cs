using System.Text.Json.Nodes;
using MelbeNor.Drawings;

namespace MelbeNor.Tests.Drawings;

internal static class Sheets
{
    internal static DrawingSheet Make(int id, string number, string sha = "AB", long size = 10, string title = "Plan") =>
        new(id, number, "1", "A", title, sha, size, "2026-01-01", "https://s/" + id, "/v/" + id);
}

public class DrawingListingTests
{
    [Fact]
    public void Sheets_are_filtered_by_every_term_and_ordered_naturally_in_their_group()
    {
        var groups = DrawingListing.Grouped(
            [Sheets.Make(1, "A-10"), Sheets.Make(2, "A-9"), Sheets.Make(3, "E-1", title: "Power plan"), Sheets.Make(4, "123")], "plan");

        Assert.Equal("Other", groups[^1].Discipline);
        Assert.Equal(["A-9", "A-10"], groups[0].Sheets.Select(s => s.DocumentNumber));
        Assert.Equal(["E-1"], DrawingListing.Grouped([Sheets.Make(1, "A-10"), Sheets.Make(3, "E-1", title: "Power plan")], "power PLAN").SelectMany(g => g.Sheets).Select(s => s.DocumentNumber));
    }
}

public class OfflinePlanTests
{
    [Fact]
    public void Plan_keeps_current_files_downloads_changed_or_lost_ones_and_evicts_dropped_ones()
    {
        var kept = OfflineSheetEntry.From(Sheets.Make(1, "A-1", "ab"), "1.pdf", DateTimeOffset.UtcNow);
        var changed = OfflineSheetEntry.From(Sheets.Make(2, "A-2", "old"), "2.pdf", DateTimeOffset.UtcNow);
        var lost = OfflineSheetEntry.From(Sheets.Make(3, "A-3"), "3.pdf", DateTimeOffset.UtcNow);
        var dropped = OfflineSheetEntry.From(Sheets.Make(4, "A-4"), "4.pdf", DateTimeOffset.UtcNow);
        var linkOnly = Sheets.Make(5, "A-5", sha: "");

        var plan = OfflineManifestDiff.Plan([kept, changed, lost, dropped],
            [Sheets.Make(1, "A-1", "AB"), Sheets.Make(2, "A-2", "new"), Sheets.Make(3, "A-3"), linkOnly],
            new HashSet<string> { "1.pdf", "2.pdf", "4.pdf" });

        Assert.Equal([kept], plan.Keep);
        Assert.Equal([2, 3], plan.Download.Select(s => s.SheetRevisionId));
        Assert.Equal([dropped], plan.Evict);
        Assert.Equal([linkOnly], plan.OnlineOnly);
    }

    [Fact]
    public void The_budget_skips_what_does_not_fit_but_admits_a_smaller_later_sheet()
    {
        var (fits, skipped) = OfflineStorageBudget.Admit([Sheets.Make(1, "A", size: 200), Sheets.Make(2, "B", size: 50)], 900, 1000);

        Assert.Equal([2], fits.Select(s => s.SheetRevisionId));
        Assert.Equal([1], skipped.Select(s => s.SheetRevisionId));
        Assert.Equal(2, OfflineStorageBudget.Admit([Sheets.Make(1, "A", size: 200), Sheets.Make(2, "B", size: 50)], 900, 0).Fits.Count);
        var manifest = new OfflineManifest { Entries = [OfflineSheetEntry.From(Sheets.Make(1, "A"), "1.pdf", default)] };
        Assert.Equal(["2.pdf"], OfflineStorageBudget.OrphanFiles(["1.PDF", "2.pdf"], manifest));
    }

    [Fact]
    public void Paging_asks_for_the_next_offset_until_the_total_or_an_empty_page_and_merges_once_per_revision()
    {
        CurrentSetResponse Page(int? total, params int[] ids) => new(9, "t", ids.Select(i => Sheets.Make(i, "A-" + i)).ToList(), total);

        Assert.Equal(2, CurrentSetPaging.NextOffset([Page(3, 1, 2)]));
        Assert.Null(CurrentSetPaging.NextOffset([Page(3, 1, 2), Page(3, 2, 3)]));
        Assert.Null(CurrentSetPaging.NextOffset([Page(5, 1, 2), Page(5)]));
        Assert.Null(CurrentSetPaging.NextOffset([Page(null, 1, 2)]));
        Assert.Equal([1, 2, 3], CurrentSetPaging.Merge([Page(3, 1, 2), Page(3, 2, 3)]).Sheets.Select(s => s.SheetRevisionId));
    }
}

public class MarkupOutboxRulesTests
{
    private static MarkupOp Op(int seq, string uuid, MarkupOpKind kind = MarkupOpKind.Update, int? baseVersion = 1, double due = 0) =>
        new() { Seq = seq, SheetRevisionId = 1, Uuid = uuid, Kind = kind, BaseVersion = baseVersion, NextAttemptAt = due };

    [Fact]
    public void A_batch_keeps_order_and_a_waiting_op_holds_back_later_ops_for_its_marker()
    {
        var batch = MarkupOutboxRules.SelectBatch(
            [Op(3, "a"), Op(1, "a", due: 100), Op(2, "b", MarkupOpKind.Create, null), Op(4, "b", baseVersion: null), Op(5, "c")], 1, now: 10);

        Assert.Equal([2, 5], batch.Select(o => o.Seq));
    }

    [Fact]
    public void Clean_strips_server_meta_and_backoff_grows_to_its_cap()
    {
        var clean = MarkupOutboxRules.Clean(new JsonObject { ["y"] = 1, ["status"] = "x", ["a"] = 2 }, "U1");

        Assert.Equal("""{"a":2,"y":1,"id":"U1"}""", clean.ToJsonString());
        Assert.Equal(2, MarkupOutboxRules.Backoff(1, 0.5));
        Assert.Equal(900, MarkupOutboxRules.Backoff(30, 0.5));
    }
}
