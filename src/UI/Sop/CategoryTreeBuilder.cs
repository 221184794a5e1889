using MelbeNor.Network;

namespace MelbeNor.UI.Sop;

// One pickable category row: a top-level group or a child under an expanded
// parent. Rows with children are non-pickable group headers; leaves and
// childless parents pick normally.
internal sealed record CategoryRow(TourCategory? Category, bool IsChild, bool HasChildren, bool IsExpanded)
{
    public string Name => Category?.Name ?? "Uncategorized";
    public int? Id => Category?.Id;
}

internal static class CategoryTreeBuilder
{
    internal static List<CategoryRow> BuildVisibleRows(
        IEnumerable<TourCategory> all, string query, HashSet<int> expanded)
    {
        var list = all.ToList();
        var tops = list.Where(c => c.ParentId is null).ToList();
        var q = query.Trim();
        // The first row is always the Uncategorized pseudo-row with a null Id, present even when
        // the query matches nothing.
        var rows = new List<CategoryRow> { new(null, false, false, false) };
        foreach (var t in tops)
        {
            // Only one level of nesting is shown; a category whose parent is itself a child never
            // appears.
            var kids = list.Where(c => c.ParentId == t.Id).ToList();
            var topMatch = MatchesName(t.Name, q);

            // Under a query: keep a parent only when it or a child matches;
            // auto-expand it so the matching child shows (searchable).
            if (q.Length > 0 && !topMatch && !kids.Any(k => MatchesName(k.Name, q)))
                continue;

            // A matching parent shows all its children; otherwise only the matching ones.
            var shownKids = topMatch ? kids : kids.Where(k => MatchesName(k.Name, q)).ToList();

            // While searching, expansion ignores the saved expanded set, so clearing the query
            // restores what the user had open.
            var isExpanded = q.Length > 0 ? shownKids.Count > 0 : expanded.Contains(t.Id);

            // HasChildren counts all children, not just the shown ones, so a filtered parent still
            // reads as a group header.
            rows.Add(new CategoryRow(t, false, kids.Count > 0, isExpanded));
            if (isExpanded)
                foreach (var k in shownKids)
                    rows.Add(new CategoryRow(k, true, false, false));
        }

        return rows;
    }

    /// <summary>
    /// An empty query matches everything; the query was trimmed by the caller.
    /// </summary>
    private static bool MatchesName(string name, string q)
        => q.Length == 0 || name.Contains(q, StringComparison.OrdinalIgnoreCase);
}
