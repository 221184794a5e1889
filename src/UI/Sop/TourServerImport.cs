using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Sop;

/// <summary>
/// Brings a tour from the server onto this PC (the import picker's work, kept free of WPF): its
/// text, its steps, and one screenshot per distinct image the steps point at.
/// </summary>
internal static class TourServerImport
{
    /// <summary>The server tours that already have a local copy.</summary>
    internal static HashSet<int> ImportedIds(IEnumerable<TourLocalMetadata> local) =>
        local.Where(m => m.OdooTourId is not null).Select(m => m.OdooTourId!.Value).ToHashSet();

    /// <summary>
    /// Fetches the tour and its screenshots and stores them as a new local SOP linked to the server
    /// tour, so a later upload updates it rather than creating a copy.
    /// </summary>
    internal static async Task<TourLocalMetadata> ImportAsync(
        IOdooApiClient api, ITourLocalStore store, int tourId, CancellationToken ct = default)
    {
        var tour = await api.GetRecordedTourAsync(tourId, ct);
        var now = DateTimeOffset.UtcNow;
        var meta = new TourLocalMetadata
        {
            Name = tour.Name,
            Summary = tour.Summary ?? "",
            Description = tour.Description ?? "",
            Url = tour.Url ?? "",
            CategoryId = tour.CategoryId,
            OdooTourId = tour.Id,
            CreatedAt = now,
            LastModifiedAt = now,
        };
        var originals = new Dictionary<string, byte[]>();
        // Steps that show the same image share one screenshot; steps without an image next to each
        // other share one screenshot without a picture.
        var shotByUrl = new Dictionary<string, TourShot>(StringComparer.Ordinal);
        TourShot? imageless = null;

        foreach (var step in tour.Steps)
        {
            if (step.DisplayType == "line_section")
            {
                meta.Shots.Add(new TourShot { KindRaw = "section", Label = step.Content ?? "" });
                imageless = null;
                continue;
            }

            TourShot shot;
            if (step.ScreenshotUrl is { Length: > 0 } url)
            {
                if (!shotByUrl.TryGetValue(url, out shot!))
                {
                    shot = new TourShot { HasOriginal = true };
                    originals[shot.Id] = await api.DownloadDataAsync(url, ct);
                    shotByUrl[url] = shot;
                    meta.Shots.Add(shot);
                }
                imageless = null;
            }
            else
            {
                if (imageless is null)
                {
                    imageless = new TourShot();
                    meta.Shots.Add(imageless);
                }
                shot = imageless;
            }

            meta.Steps.Add(new TourLocalStep
            {
                Index = meta.Steps.Count,
                ShotId = shot.Id,
                OdooStepId = step.StepId,
                DisplayType = step.DisplayType ?? "",
                Content = step.Content ?? "",
                Trigger = step.Trigger ?? "",
                Run = step.Run ?? "",
                Position = step.Position ?? "",
                ElementInfo = step.ElementInfo ?? "",
                Fragile = step.Fragile,
                InModal = step.InModal,
                StepUrl = step.StepUrl ?? "",
                MetaJson = step.MetaJson ?? "",
                AppName = step.AppName ?? "",
                HasOriginal = shot.HasOriginal,
                MarkerX = step.MarkerX ?? 50,
                MarkerY = step.MarkerY ?? 50,
            });
        }

        return await store.CreateFromMetadataAsync(meta, originals);
    }
}
