/*
 * Turns a drawing number into a discipline name: it reads the number's leading letters, looks up
 * the first one, and falls back to "Other" or to the letters themselves.
 */
namespace MelbeNor.Drawings;

/// The discipline behind a drawing number's leading letters.
internal static class DrawingDiscipline
{
    public const string Fallback = "Other";

    private static readonly Dictionary<char, string> Designators = new()
    {
        ['G'] = "General",
        ['H'] = "Hazardous Materials",
        ['V'] = "Survey / Mapping",
        ['B'] = "Geotechnical",
        ['W'] = "Civil Works",
        ['C'] = "Civil",
        ['L'] = "Landscape",
        ['S'] = "Structural",
        ['A'] = "Architectural",
        ['I'] = "Interiors",
        ['Q'] = "Equipment",
        ['F'] = "Fire Protection",
        ['P'] = "Plumbing",
        ['D'] = "Process",
        ['M'] = "Mechanical",
        ['E'] = "Electrical",
        ['T'] = "Telecommunications",
        ['R'] = "Resource",
        ['X'] = "Other Disciplines",
        ['Z'] = "Contractor / Shop Drawings",
        ['O'] = "Operations",
    };

    public static string Infer(string number)
    {
        // Null counts as empty, and the prefix ends at the first non-letter after trimming, so "
        // m-101" gives "M".
        var letters = new string([.. (number ?? string.Empty).Trim().TakeWhile(char.IsLetter)])
                          .ToUpperInvariant();
        if (letters.Length == 0) return Fallback;

        // For one or two letters only the first is looked up: "FP-1" gives "Fire Protection", "K2"
        // gives "K", and "ABC1" gives "ABC".
        return letters.Length <= 2 && Designators.TryGetValue(letters[0], out var named)
            ? named
            : letters;   // unknown letter or longer prefix → the letters themselves
    }
}
