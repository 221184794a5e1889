using System.IO;
using System.Security.Cryptography;

namespace MelbeNor.Drawings;

/// <summary>
/// What one reconciliation pass decided, before anything runs. The plan is
/// pure (see OfflineManifestDiff) so every branch is testable without a
/// server or the filesystem.
/// </summary>
internal sealed record OfflineSyncPlan(
    IReadOnlyList<DrawingSheet> Download, // not cached, or the revision changed
    IReadOnlyList<OfflineSheetEntry> Keep, // cached and still current
    IReadOnlyList<OfflineSheetEntry> Evict, // cached rows the server no longer lists
    IReadOnlyList<DrawingSheet> OnlineOnly); // link-only sheets, which cannot be cached

/// <summary>
/// Reconciles the local manifest against the server's current sheet list.
///
/// Matching is by sheet_revision_id and by sha256: an id
/// match with a different digest is a superseded revision and must be
/// re-downloaded, because keeping it would silently put an outdated drawing
/// in front of an inspector.
/// </summary>
internal static class OfflineManifestDiff
{
    /// <param name="filesPresent">File names actually on disk, so a row whose
    /// file was lost (manual delete, interrupted copy) is re-downloaded
    /// instead of trusted.</param>
    public static OfflineSyncPlan Plan(
        IReadOnlyList<OfflineSheetEntry> local,
        IReadOnlyList<DrawingSheet> remote,
        ISet<string> filesPresent)
    {
        var localById = new Dictionary<int, OfflineSheetEntry>();
        // TryAdd keeps the first row for a duplicated id, so a later duplicate is never a keep
        // candidate.
        foreach (var e in local) localById.TryAdd(e.SheetRevisionId, e);

        var download = new List<DrawingSheet>();
        var keep = new List<OfflineSheetEntry>();
        var onlineOnly = new List<DrawingSheet>();

        foreach (var s in remote)
        {
            // Link-only sheets go to OnlineOnly and are never checked against the cache.
            if (!s.HasFile) { onlineOnly.Add(s); continue; }

            // Keeping needs all three: the same id, the same digest in any letter case, and the
            // file still present under its recorded name.
            if (localById.TryGetValue(s.SheetRevisionId, out var have)
                && string.Equals(have.Sha256, s.Sha256, StringComparison.OrdinalIgnoreCase)
                && filesPresent.Contains(have.FileName))
                keep.Add(have);
            else
                download.Add(s);
        }

        // Anything cached that the server dropped is evicted: keeping it
        // would mean showing a drawing the team has moved on from.
        var remoteIds = remote.Select(s => s.SheetRevisionId).ToHashSet();
        // Matches on id alone, so a cached row whose id the server still lists is not evicted even
        // when its digest changed.
        var evict = local.Where(e => !remoteIds.Contains(e.SheetRevisionId)).ToList();

        return new OfflineSyncPlan(download, keep, evict, onlineOnly);
    }
}

/// <summary>
/// SHA-256 verification for the offline cache. A file that is missing,
/// locked, or whose bytes do not hash to the expected digest answers false.
/// </summary>
internal static class SheetFingerprint
{
    /// <summary>
    /// Lower-case hex SHA-256 of a file's bytes.
    /// </summary>
    public static string Sha256Hex(string path)
    {
        // Hashes by streaming, so large sheets are not loaded into memory whole.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static bool Matches(string path, string expected)
    {
        try
        {
            if (!File.Exists(path)) return false;
            // Surrounding whitespace in the expected digest is ignored, and upper-case hex still
            // matches.
            return string.Equals(Sha256Hex(path), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            // Locked or vanished mid-check reads as unverified, never a throw.
            return false;
        }
    }
}

/// <summary>
/// Storage-cap enforcement as pure decisions.
/// </summary>
internal static class OfflineStorageBudget
{
    /// <summary>Splits this pass's downloads, in order, into what fits the cap
    /// on top of the bytes already used and what did not. A cap of zero or
    /// less admits everything.</summary>
    public static (List<DrawingSheet> Fits, List<DrawingSheet> Skipped) Admit(
        IEnumerable<DrawingSheet> downloads, long alreadyUsed, long capBytes)
    {
        var fits = new List<DrawingSheet>();
        var skipped = new List<DrawingSheet>();
        long running = alreadyUsed;
        foreach (var s in downloads)
        {
            // The running total grows only for admitted sheets, so a big file that is skipped can
            // still let a smaller later one fit. With 900 used and a cap of 1000, sizes 200 then
            // 50 give 200 skipped and 50 admitted.
            if (capBytes <= 0 || running + s.Size <= capBytes) { fits.Add(s); running += s.Size; }
            else skipped.Add(s);
        }
        return (fits, skipped);
    }

    /// <summary>
    /// Files in a project folder that the manifest does not reference,
    /// compared case-insensitively.
    /// </summary>
    public static List<string> OrphanFiles(IEnumerable<string> fileNames, OfflineManifest manifest)
    {
        // The case-insensitive set means a file differing from its manifest name only by case is
        // not reported as an orphan.
        var referenced = manifest.Entries.Select(e => e.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return fileNames.Where(f => !referenced.Contains(f)).ToList();
    }
}
