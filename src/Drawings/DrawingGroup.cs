using System.Globalization;

namespace MelbeNor.Drawings;

/// A set of drawings under one discipline header.
internal sealed record DrawingGroup(string Discipline, IReadOnlyList<DrawingSheet> Sheets)
{
    public string Header => $"{Discipline} ({Sheets.Count})";
}

/// Shapes the listing — filter, group, order.
internal static class DrawingListing
{
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// Every whitespace-separated term must appear (case-folded, diacritics-stripped) in the
    /// document number, the title, or the sheet number. Groups sort naturally by name,
    /// with "Other" last; within a group, by document number then sheet number, **naturally**
    /// so "A-9" < "A-10".
    public static IReadOnlyList<DrawingGroup> Grouped(IEnumerable<DrawingSheet> sheets, string query)
    {
        // A null separator splits on any whitespace. An empty query leaves no terms, and All over
        // no terms matches every sheet.
        var terms = (query ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
        var matching = sheets.Where(s => terms.All(t =>
            Compare.IndexOf(s.DocumentNumber, t, Loose) >= 0 ||
            Compare.IndexOf(s.Title, t, Loose) >= 0 ||
            Compare.IndexOf(s.SheetNo, t, Loose) >= 0));

        return [.. matching
            .GroupBy(s => s.DisciplineGroup)
            .OrderBy(g => g.Key == DrawingDiscipline.Fallback ? 1 : 0)
            .ThenBy(g => g.Key, NaturalComparer.Instance)
            .Select(g => new DrawingGroup(g.Key,
                [.. g.OrderBy(s => s.DocumentNumber, NaturalComparer.Instance)
                     .ThenBy(s => s.SheetNo, NaturalComparer.Instance)]))];
    }

    /// <summary>
    /// Invariant comparison keeps matching the same whatever the user's culture is.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;
}

/// Compares character by character, case-insensitively, but compares digit runs numerically:
/// "A-9" < "A-10", "C-2" < "C-10" — where a plain string comparison says otherwise.
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        x ??= string.Empty;
        y ??= string.Empty;
        int a = 0, b = 0;
        while (a < x.Length && b < y.Length)
        {
            if (char.IsDigit(x[a]) && char.IsDigit(y[b]))
            {
                int runA = a, runB = b;
                while (a < x.Length && char.IsDigit(x[a])) a++;
                while (b < y.Length && char.IsDigit(y[b])) b++;
                // Leading zeros are dropped, so "007" and "7" compare equal. After trimming, a
                // longer run is a larger number, which avoids overflow on long runs.
                var an = x[runA..a].TrimStart('0');
                var bn = y[runB..b].TrimStart('0');
                if (an.Length != bn.Length) return an.Length.CompareTo(bn.Length);
                var cmp = string.CompareOrdinal(an, bn);
                if (cmp != 0) return cmp;
                // The loop continues with both indexes already past their digit runs.
                continue;
            }

            var diff = char.ToUpperInvariant(x[a]).CompareTo(char.ToUpperInvariant(y[b]));
            if (diff != 0) return diff;
            a++;
            b++;
        }
        // When one string is a prefix of the other, the shorter sorts first, e.g. "A-1" < "A-1a".
        // "A-09" and "A-9" compare equal.
        return (x.Length - a).CompareTo(y.Length - b);
    }
}
