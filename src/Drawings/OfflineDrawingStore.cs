using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelbeNor.Drawings;

/// <summary>How one offline sync went: a line for the status bar, and the sheets that failed.</summary>
internal sealed record OfflineSyncReport(string Summary, IReadOnlyList<DrawingSheet> Failed);

/// <summary>
/// The drawings kept on this PC for offline use: one folder per pinned project under a root per
/// server and database, holding the sheets' PDFs and a manifest.json that lists them.
/// </summary>
internal sealed class OfflineDrawingStore
{
    private const string ManifestName = "manifest.json";
    private readonly string _root;

    public OfflineDrawingStore(string root) => _root = root;

    /// <summary>A folder name for a server and database, readable and distinct per pair.</summary>
    public static string ServerKey(string serverUrl, string db)
    {
        var raw = (serverUrl ?? "").Trim().TrimEnd('/').ToLowerInvariant() + "|" + (db ?? "").Trim();
        var readable = Regex.Replace(raw.Replace("https://", "").Replace("http://", ""), "[^a-z0-9.-]+", "_").Trim('_');
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..8].ToLowerInvariant();
        return $"{readable}-{hash}";
    }

    public static string DefaultRoot(string serverUrl, string db) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelbeNor",
        "Drawings",
        ServerKey(serverUrl, db));

    public IEnumerable<OfflineManifest> AllManifests()
    {
        if (!Directory.Exists(_root)) yield break;
        foreach (var dir in Directory.EnumerateDirectories(_root))
            if (int.TryParse(Path.GetFileName(dir), out var id) && Manifest(id) is { } manifest)
                yield return manifest;
    }

    public OfflineManifest? Manifest(int projectId)
    {
        var path = Path.Combine(ProjectDir(projectId), ManifestName);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllText(path), OfflineDrawingsJsonContext.Default.OfflineManifest);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Marks the project for offline use; its sheets arrive with the next sync.</summary>
    public void Pin(int projectId, string name)
    {
        var manifest = Manifest(projectId) ?? new OfflineManifest { ProjectId = projectId };
        manifest.ProjectName = name;
        manifest.Pinned = true;
        WriteManifest(manifest);
    }

    /// <summary>Takes the project out of offline use and frees its space.</summary>
    public void Unpin(int projectId)
    {
        var dir = ProjectDir(projectId);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>Whether the pinned project lacks a file of this set.</summary>
    public bool NeedsDownload(int projectId, CurrentSetResponse set) =>
        Manifest(projectId) is { Pinned: true } manifest && Plan(manifest, set).Download.Count > 0;

    /// <summary>
    /// Brings the project's folder in line with the set: keeps what is current, downloads what is
    /// new or changed while it fits the storage cap, checks each download's SHA-256, and removes
    /// what the set no longer lists.
    /// </summary>
    public async Task<OfflineSyncReport> SyncAsync(
        int projectId,
        string projectName,
        CurrentSetResponse set,
        long capBytes,
        Func<DrawingSheet, string, CancellationToken, Task> download,
        CancellationToken ct = default)
    {
        var manifest = Manifest(projectId) ?? new OfflineManifest { ProjectId = projectId, Pinned = true };
        var dir = ProjectDir(projectId);
        Directory.CreateDirectory(dir);
        var plan = Plan(manifest, set);

        var usedElsewhere = AllManifests().Where(m => m.ProjectId != projectId).Sum(m => m.TotalBytes);
        var (fits, skipped) = OfflineStorageBudget.Admit(plan.Download, usedElsewhere + plan.Keep.Sum(e => e.Size), capBytes);

        var entries = plan.Keep.ToList();
        var failed = new List<DrawingSheet>();
        foreach (var sheet in fits)
        {
            var fileName = OfflineSheetEntry.FileNameFor(sheet);
            var dest = Path.Combine(dir, fileName);
            try
            {
                await download(sheet, dest, ct);
                if (SheetFingerprint.Matches(dest, sheet.Sha256))
                {
                    entries.Add(OfflineSheetEntry.From(sheet, fileName, DateTimeOffset.UtcNow));
                    continue;
                }
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
            failed.Add(sheet);
            File.Delete(dest);
        }

        manifest.ProjectName = projectName;
        manifest.GeneratedAt = set.GeneratedAt;
        manifest.SyncedAt = DateTimeOffset.UtcNow;
        manifest.Entries = entries;
        WriteManifest(manifest);

        var files = Directory.EnumerateFiles(dir).Select(Path.GetFileName).Where(n => n != ManifestName).Select(n => n!);
        foreach (var orphan in OfflineStorageBudget.OrphanFiles(files, manifest))
            File.Delete(Path.Combine(dir, orphan));

        var summary = $"{entries.Count} sheet(s) on this device";
        if (skipped.Count > 0) summary += $", {skipped.Count} left online (storage limit)";
        if (failed.Count > 0) summary += $", {failed.Count} failed";
        return new OfflineSyncReport(summary, failed);
    }

    public long TotalBytes() => AllManifests().Sum(m => m.TotalBytes);

    public string FilePath(int projectId, OfflineSheetEntry e) => Path.Combine(ProjectDir(projectId), e.FileName);

    private OfflineSyncPlan Plan(OfflineManifest manifest, CurrentSetResponse set)
    {
        var dir = ProjectDir(manifest.ProjectId);
        var present = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).Select(f => Path.GetFileName(f)).ToHashSet()
            : new HashSet<string>();
        return OfflineManifestDiff.Plan(manifest.Entries, set.Sheets, present);
    }

    private string ProjectDir(int projectId) => Path.Combine(_root, projectId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private void WriteManifest(OfflineManifest manifest)
    {
        var dir = ProjectDir(manifest.ProjectId);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, ManifestName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(manifest, OfflineDrawingsJsonContext.Default.OfflineManifest));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
