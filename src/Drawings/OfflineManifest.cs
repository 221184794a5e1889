using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

/// <summary>
/// One downloaded sheet as it sits on disk: the API's model fields plus the
/// local file it is cached under.
/// </summary>
internal sealed record OfflineSheetEntry(
    [property: JsonPropertyName("sheet_revision_id")] int SheetRevisionId,
    [property: JsonPropertyName("document_number")] string DocumentNumber,
    [property: JsonPropertyName("sheet_no")] string SheetNo,
    [property: JsonPropertyName("revision")] string Revision,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("discipline")] string Discipline,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("updated_at")] string UpdatedAt,
    [property: JsonPropertyName("viewer_path")] string ViewerPath,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("downloaded_at")] DateTimeOffset DownloadedAt)
{
    /// <summary>
    /// Stores the digest lower-cased, so the cache file name and any later exact comparison see one
    /// spelling whatever case the server sent.
    /// </summary>
    public static OfflineSheetEntry From(DrawingSheet s, string fileName, DateTimeOffset downloadedAt) =>
        new(s.SheetRevisionId, s.DocumentNumber, s.SheetNo, s.Revision, s.Title, s.Discipline,
            s.Sha256.ToLowerInvariant(), s.Size, s.UpdatedAt, s.ViewerPath, fileName, downloadedAt);

    /// <summary>The cache file name, built from the revision id and the start of the digest.</summary>
    public static string FileNameFor(DrawingSheet s)
    {
        string digest = s.Sha256.ToLowerInvariant();
        // Keeps at most 12 hex characters, so a short or empty digest still yields a name; for id
        // 42 the name is "42-" plus up to 12 hex characters plus ".pdf".
        return $"{s.SheetRevisionId}-{digest[..Math.Min(12, digest.Length)]}.pdf";
    }

    /// <summary>
    /// DownloadUrl is left empty here, so a sheet rebuilt from the manifest does not carry the
    /// server's download link.
    /// </summary>
    public DrawingSheet AsSheet() => new(SheetRevisionId, DocumentNumber, SheetNo, Revision, Title,
        Sha256: Sha256, Size: Size, UpdatedAt: UpdatedAt, DownloadUrl: string.Empty,
        ViewerPath: ViewerPath, Discipline: Discipline);
}

/// <summary>
/// manifest.json for one project folder.
/// </summary>
internal sealed record OfflineManifest
{
    /// <summary>
    /// Version defaults to this value when a manifest is created in code.
    /// </summary>
    public const int CurrentVersion = 1;

    [JsonPropertyName("version")] public int Version { get; init; } = CurrentVersion;
    [JsonPropertyName("project_id")] public int ProjectId { get; init; }
    [JsonPropertyName("project_name")] public string ProjectName { get; set; } = string.Empty;
    [JsonPropertyName("pinned")] public bool Pinned { get; set; }
    [JsonPropertyName("generated_at")] public string? GeneratedAt { get; set; }
    [JsonPropertyName("synced_at")] public DateTimeOffset? SyncedAt { get; set; }
    [JsonPropertyName("entries")] public List<OfflineSheetEntry> Entries { get; set; } = [];

    /// <summary>
    /// Sums the recorded sizes from the manifest rows, not the bytes actually on disk.
    /// </summary>
    [JsonIgnore] public long TotalBytes => Entries.Sum(e => e.Size);

    /// <summary>
    /// Returns the first match, so a duplicated revision id resolves to the earliest row.
    /// </summary>
    public OfflineSheetEntry? EntryFor(int sheetRevisionId) => Entries.FirstOrDefault(e => e.SheetRevisionId == sheetRevisionId);

    /// <summary>
    /// Exact, case-sensitive match on both parts; null when the sheet is not cached.
    /// </summary>
    public OfflineSheetEntry? EntryFor(string documentNumber, string sheetNo) =>
        Entries.FirstOrDefault(e => e.DocumentNumber == documentNumber && e.SheetNo == sheetNo);
}
