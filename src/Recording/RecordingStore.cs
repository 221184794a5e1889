using MelbeNor.Persistence;

namespace MelbeNor.Recording;

/// <summary>One finished recording in the recordings folder.</summary>
internal sealed record RecordingRecord(
    string FilePath,
    string FileName,
    DateTime CreatedAt,
    string Format,
    double? DurationSeconds,
    long SizeBytes,
    string? ThumbnailPath);

/// <summary>The recordings folder as the Record page lists it: newest first.</summary>
internal sealed class RecordingStore
{
    private static readonly string[] Formats = ["mp4", "gif", "webm", "mov"];
    private readonly ISettingsStore _settings;

    public RecordingStore(ISettingsStore settings) => _settings = settings;

    public string Directory => StorageRoots.RecordingsDir(_settings);

    /// <summary>
    /// The newest recordings, at most <paramref name="count"/>, and how many there are in all.
    /// The duration is not known without decoding; a GIF is its own thumbnail.
    /// </summary>
    public (IReadOnlyList<RecordingRecord> Records, int Total) GetLatest(int count)
    {
        var files = new DirectoryInfo(Directory).EnumerateFiles()
            .Where(f => Formats.Contains(f.Extension.TrimStart('.').ToLowerInvariant()))
            .OrderByDescending(f => f.CreationTime)
            .ToList();
        var records = files.Take(count).Select(f =>
        {
            var format = f.Extension.TrimStart('.').ToLowerInvariant();
            return new RecordingRecord(f.FullName, f.Name, f.CreationTime, format, null, f.Length,
                format == "gif" ? f.FullName : null);
        }).ToList();
        return (records, files.Count);
    }

    public void Delete(string filePath)
    {
        if (File.Exists(filePath)) File.Delete(filePath);
    }
}
