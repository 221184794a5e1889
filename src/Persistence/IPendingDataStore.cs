/*
 * Declares a local store for activity entries and screenshot uploads awaiting sync; each Drain
 * call takes a maxCount, defaulting to 50 and 10.
 */
using MelbeNor.Network;
using Microsoft.Extensions.Hosting;

namespace MelbeNor.Persistence;

internal interface IPendingDataStore
{
    Task AppendActivitiesAsync(IEnumerable<ActivityEntry> entries);
    Task<List<ActivityEntry>> DrainActivitiesAsync(int maxCount = 50);
    Task AppendScreenshotAsync(ScreenshotUploadRequest req);
    Task<List<ScreenshotUploadRequest>> DrainScreenshotsAsync(int maxCount = 10);
}
