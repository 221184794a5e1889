using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MelbeNor.UI;

/// <summary>
/// Capture gallery formatting helpers - the recent-preview cap, date grouping,
/// card titles, and folder open. Kept free of WPF so the window stays a thin
/// view over them.
/// </summary>
internal static partial class GalleryFormat
{
    internal const int PreviewLimit = 12;

    /// <summary>
    /// Auto-generated capture names (screenshot and video) end in a timestamp -
    /// the card title shows just "Screenshot" / "Recording" instead.
    /// </summary>
    [GeneratedRegex(@"^(Screenshot|Screen Recording|Recording)[-_ ]\d{4}-\d{2}-\d{2}")]
    private static partial Regex AutoNameRegex();

    /// <summary>
    /// Compares calendar days of local Today with when.Date, ignoring time and DateTimeKind.
    /// </summary>
    internal static string DateGroup(DateTime when)
    {
        DateTime today = DateTime.Today;
        DateTime day = when.Date;
        if (day == today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";

        // Days since Monday: Sunday (0) gives 6, Monday gives 0, Wednesday gives 2.
        DateTime weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7)); // monday
        // Any day from Monday on, future dates included, counts as "This week".
        return day >= weekStart ? "This week" : "Earlier";
    }

    /// <summary>Short time tag for today/yesterday; date and time after that.</summary>
    internal static string TimeLabel(DateTime when)
    {
        string group = DateGroup(when);
        // Today and Yesterday show 24-hour time only; older entries add a month name in the
        // current culture.
        return group is "Today" or "Yesterday"
            ? when.ToString("HH:mm")
            : when.ToString("MMM d, HH:mm");
    }

    internal static string CardTitle(string fileName)
    {
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        // The prefix must be followed by '-', '_' or a space and a yyyy-MM-dd date. Group 1 is the
        // prefix as matched, so "Screen Recording" stays "Screen Recording".
        Match m = AutoNameRegex().Match(baseName);
        return m.Success ? m.Groups[1].Value : baseName;
    }

    internal static void OpenFolder(string dir)
    {
        // A missing folder does nothing. The path is quoted so spaces don't split it.
        if (!Directory.Exists(dir)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
        {
            UseShellExecute = true
        });
    }
}
