using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace MelbeNor.Utilities;

/// <summary>
/// Removes what names this computer and its user from crash report text: the profile folder
/// (<c>C:\Users\jane.CORP</c> becomes <c>%USERPROFILE%</c>), the user name and the machine name.
/// Names match whole words only and ignore case, so "jane" goes but "janet" stays.
/// </summary>
internal sealed class CrashScrubber
{
    private readonly (Regex Pattern, string Replacement)[] _rules;

    internal CrashScrubber(string? userName, string? machineName, string? profilePath)
    {
        var rules = new List<(Regex, string)>();
        // The profile path goes first: it often holds the user name, and the whole path is what
        // a reader should see replaced. Both separator styles occur (file paths and file URIs).
        if (!string.IsNullOrWhiteSpace(profilePath))
        {
            var trimmed = profilePath.TrimEnd('\\', '/');
            foreach (var path in new[] { trimmed, trimmed.Replace('\\', '/') }.Distinct())
                rules.Add((Word(path), "%USERPROFILE%"));
        }
        if (!string.IsNullOrWhiteSpace(userName)) rules.Add((Word(userName), "<user>"));
        if (!string.IsNullOrWhiteSpace(machineName)) rules.Add((Word(machineName), "<machine>"));
        _rules = rules.ToArray();
    }

    /// <summary>The scrubber for the user and machine this process runs as.</summary>
    internal static CrashScrubber ForThisComputer() => new(
        Environment.UserName,
        Environment.MachineName,
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>The text with every name and profile path replaced; null stays null.</summary>
    [return: NotNullIfNotNull(nameof(text))]
    internal string? Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var (pattern, replacement) in _rules)
            text = pattern.Replace(text, replacement);
        return text;
    }

    // A match may not run on into a letter or digit on either side.
    private static Regex Word(string value) => new(
        @"(?<![\p{L}\p{N}])" + Regex.Escape(value) + @"(?![\p{L}\p{N}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
