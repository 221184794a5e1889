using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using MelbeNor.Network;

namespace MelbeNor.Persistence;

/// <summary>
/// What waits on this PC for the server: activity rows and screenshots, each a first-in first-out
/// queue in its own file under %LOCALAPPDATA%\MelbeNor\pending.
/// </summary>
internal sealed class PendingDataStore : IPendingDataStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _activitiesPath;
    private readonly string _screenshotsPath;

    public PendingDataStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "pending"))
    {
    }

    internal PendingDataStore(string dir)
    {
        _activitiesPath = Path.Combine(dir, "activities.json");
        _screenshotsPath = Path.Combine(dir, "screenshots.json");
    }

    public Task AppendActivitiesAsync(IEnumerable<ActivityEntry> entries) =>
        AppendAsync(_activitiesPath, OdooJsonContext.Default.ListActivityEntry, entries);

    public Task<List<ActivityEntry>> DrainActivitiesAsync(int maxCount = 50) =>
        DrainAsync(_activitiesPath, OdooJsonContext.Default.ListActivityEntry, maxCount);

    public Task AppendScreenshotAsync(ScreenshotUploadRequest req) =>
        AppendAsync(_screenshotsPath, OdooJsonContext.Default.ListScreenshotUploadRequest, [req]);

    public Task<List<ScreenshotUploadRequest>> DrainScreenshotsAsync(int maxCount = 10) =>
        DrainAsync(_screenshotsPath, OdooJsonContext.Default.ListScreenshotUploadRequest, maxCount);

    private async Task AppendAsync<T>(string path, JsonTypeInfo<List<T>> type, IEnumerable<T> items)
    {
        await _gate.WaitAsync();
        try
        {
            var queue = await ReadAsync(path, type);
            queue.AddRange(items);
            await WriteAsync(path, type, queue);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Hands out the oldest items, at most <paramref name="maxCount"/>, and removes them.</summary>
    private async Task<List<T>> DrainAsync<T>(string path, JsonTypeInfo<List<T>> type, int maxCount)
    {
        await _gate.WaitAsync();
        try
        {
            var queue = await ReadAsync(path, type);
            var taken = queue.Take(Math.Max(0, maxCount)).ToList();
            if (taken.Count > 0) await WriteAsync(path, type, queue.Skip(taken.Count).ToList());
            return taken;
        }
        finally { _gate.Release(); }
    }

    private static async Task<List<T>> ReadAsync<T>(string path, JsonTypeInfo<List<T>> type)
    {
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync(stream, type) ?? [];
    }

    private static async Task WriteAsync<T>(string path, JsonTypeInfo<List<T>> type, List<T> queue)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(queue, type));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
