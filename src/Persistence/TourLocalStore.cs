/*
 * Keeps each tour as an unpacked workspace folder under the local app-data tours root and mirrors
 * it into one zipped .foxtour file in the SOPs folder, which is the copy that gets listed and,
 * when needed, extracted again. The create and import paths lay out the folder, write
 * metadata.json and then call PersistWorkspaceToFoxTourAsync to zip it. Reads go through
 * EnsureWorkspaceReadyAsync, which extracts the .foxtour whenever the workspace has no
 * metadata.json. ListAllAsync fills the id-to-path cache that ResolveCanonicalPathAsync and the
 * thumbnail fallback consult. One SemaphoreSlim makes metadata writes, extraction and zipping take
 * turns, and BuildCreateRequestAsync turns the shots and steps into an upload request.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using MelbeNor.Core.Privacy;
using MelbeNor.Network;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Persistence;

/// <summary>
/// File-based local tour store. One folder per tour. The folder mirrors what a
/// .foxtour file looks like so that "Export as .foxtour" is a 1-line ZipFile
/// creation:
///
///   workspace/{id}/
///     metadata.json               TourLocalMetadata
///     originals/
///       {shotId}.png              one original per Shot
///     annotated/
///       {shotId}.png              optional annotated version that wins on export
///     annotation_state/
///       {shotId}.json             serialised annotation document snapshot
///     report/
///       {shotId}.png              per-shot, app-cropped report image
///
/// Originals are keyed by the shot's stable PushDir id ("s00", …) rather than
/// the step index, which keeps the disk layout reconcilable with a .foxtour
/// whose steps reference shots by ScreenshotGroup.
/// </summary>
internal sealed class TourLocalStore : ITourLocalStore
{
    /// <summary>
    /// Read each time SopsRoot is evaluated, so a changed folder setting applies to the next list
    /// or save.
    /// </summary>
    private readonly ISettingsStore _settings;
    private readonly ILogger<TourLocalStore> _logger;

    // CALDAFEN_TOURS_ROOT / CALDAFEN_SOPS_ROOT are a test seam: an env var wins
    // so an isolated, pre-seeded store can be used without touching the
    // user's real profile.
    private static string WorkspaceRoot =>
        Environment.GetEnvironmentVariable("CALDAFEN_TOURS_ROOT")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelbeNor",
            "tours");

    /// <summary>
    /// The canonical folder shown to the user and used as the default file-dialog location.
    /// Reads from settings on every access.
    /// </summary>
    private string SopsRoot =>
        Environment.GetEnvironmentVariable("CALDAFEN_SOPS_ROOT")  // test seam wins
        ?? StorageRoots.SopsDir(_settings);

    /// <summary>
    /// The id becomes a path segment as given; EnsureWorkspaceReadyAsync runs IsValidTourId before
    /// it builds this path.
    /// </summary>
    private static string WorkspaceDir(string id) => Path.Combine(WorkspaceRoot, id);

    /// <summary>
    /// One permit shared by WriteMetadataAsync, EnsureWorkspaceReadyAsync and
    /// PersistWorkspaceToFoxTourAsync. SemaphoreSlim is not reentrant, so none of them may call
    /// another lock-taking method while it holds the permit, or it would wait forever. Persist
    /// therefore loads metadata before waiting.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public TourLocalStore(ISettingsStore settings, ILogger<TourLocalStore> logger)
    {
        _settings = settings;
        _logger   = logger;
    }

    // ------------------------------------------------------------------ create

    public async Task<TourLocalMetadata> CreateAsync(TourExportPayload payload)
    {
        // A fresh GUID names the workspace folder and is the key in _canonicalPathById.
        var id = Guid.NewGuid().ToString();
        var dir = WorkspaceDir(id);
        // Creates the layout from the class summary, so every new tour has the same subfolders
        // even before any image exists.
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "originals"));
        Directory.CreateDirectory(Path.Combine(dir, "annotated"));
        Directory.CreateDirectory(Path.Combine(dir, "annotation_state"));
        Directory.CreateDirectory(Path.Combine(dir, "report"));

        // Local time to the minute. It is used only when TourName is null; an empty name is kept,
        // and ResolveTargetFileName later files it as "Untitled SOP".
        var defaultName = $"SOP {DateTimeOffset.Now:yyyy-MM-dd HH:mm}";

        // Steps are numbered by their payload position. Null text becomes empty and null flags
        // become false. No image exists yet, so both image flags start false.
        var steps = payload.Steps
            .Select((s, idx) => new TourLocalStep
            {
                Index = idx,
                DisplayType = s.DisplayType ?? string.Empty,
                Content = s.Content ?? string.Empty,
                Trigger = s.Trigger ?? string.Empty,
                Run = s.Run ?? string.Empty,
                Position = s.Position ?? string.Empty,
                ElementInfo = s.ElementInfo ?? string.Empty,
                Fragile = s.Fragile ?? false,
                InModal = s.InModal ?? false,
                StepUrl = s.StepUrl ?? string.Empty,
                MetaJson = s.MetaJson ?? string.Empty,
                AppName  = s.AppName  ?? string.Empty,
                HasOriginal = false,
                HasAnnotated = false,
                ScreenshotStagingId = s.ScreenshotStagingId,
                IsDirtyScreenshot = false,
            })
            .ToList();

        // Steps that came as text alone go under one shot: the composer shows it as a card that can
        // take a screenshot, and an upload sends the steps shot by shot.
        var shots = new List<TourShot>();
        // Zero steps give zero shots. Otherwise one new shot takes every step: five payload steps
        // give one shot, and all five carry that shot's Id.
        if (steps.Count > 0) shots.Add(new TourShot());
        foreach (var step in steps) step.ShotId = shots[0].Id;

        // Url is the first non-empty StepUrl; if the first two steps have none and the third has
        // one, the third wins, and no URL at all gives empty. The link id maps null or
        // non-positive values to null, so 0 becomes null and 42 stays 42.
        var metadata = new TourLocalMetadata
        {
            Id = id,
            Name = payload.TourName ?? defaultName,
            Url = steps.FirstOrDefault(s => !string.IsNullOrEmpty(s.StepUrl))?.StepUrl ?? string.Empty,
            Steps = steps,
            Shots = shots,
            OdooTourId = (payload.TourId is null or <= 0) ? null : payload.TourId,
            CreatedAt = DateTimeOffset.UtcNow,
            LastModifiedAt = DateTimeOffset.UtcNow,
            PendingUpload = true,
            NeedsSync = true,
        };

        // metadata.json must exist before the persist call, which returns without zipping when it
        // is missing.
        await WriteMetadataAsync(dir, metadata);
        await PersistWorkspaceToFoxTourAsync(id);
        _logger.LogInformation("Created local tour {Id}: {Name} ({Count} steps)", id, metadata.Name, steps.Count);
        return metadata;
    }

    /// <summary>
    /// Ingest a finished push-mode directory (metadata.json + one original png
    /// per screenshot shot): register the shape and copy the originals under
    /// the shot-keyed layout.
    /// </summary>
    public async Task<TourLocalMetadata> CreateFromPushDirAsync(string pushDir, bool personalDataCheckPending = false)
    {
        // The push folder is expected to hold metadata.json plus originals/{shotId}.png files.
        var metaPath = Path.Combine(pushDir, "metadata.json");
        if (!File.Exists(metaPath))
            throw new InvalidOperationException("Push directory is missing metadata.json");

        PushDirMetadata? push;
        try
        {
            var json = await File.ReadAllTextAsync(metaPath);
            push = JsonSerializer.Deserialize(json, TourJsonContext.Default.PushDirMetadata);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Unreadable push metadata.json", ex);
        }
        if (push is null) throw new InvalidOperationException("Empty push metadata.json");

        // All ids are checked before any folder is created, so a bad id leaves no workspace
        // behind. Section rows carry no shot and are exempt. Shot ids become file names, and
        // IsValidShotId limits them to 1–64 letters, digits, '_' or '-'.
        foreach (var ps in push.Steps)
            if (ps.DisplayType != "line_section" && !IsValidShotId(ps.ShotId))
                throw new InvalidOperationException($"Invalid shotId '{ps.ShotId}'");

        var sourceOriginals = Path.Combine(pushDir, "originals");
        var shots = new List<TourShot>();
        var localSteps = new List<TourLocalStep>();
        // Records shot ids that already have a TourShot, so only the first step of each shot
        // creates one.
        var seen = new Dictionary<string, int>();
        // Counts screenshot shots only, so fallback labels run "Screenshot 1", "Screenshot 2" even
        // with sections between them.
        var shotCounter = 0;
        for (var i = 0; i < push.Steps.Count; i++)
        {
            var ps = push.Steps[i];
            // A line_section row becomes a section shot, labelled "Section" when its content is
            // blank. It is not added to localSteps, so it takes no step index.
            if (ps.DisplayType == "line_section")
            {
                var label = (ps.Content ?? string.Empty).Trim();
                shots.Add(new TourShot { KindRaw = "section", Label = label.Length == 0 ? "Section" : label });
                continue;
            }
            // For push steps with shot ids s00, s00, s01, this block runs twice and yields shots
            // s00 and s01, while all three rows become steps. Kind is "native" only for
            // DisplayType "native", otherwise "browser". Url and label come from the shot's first
            // step.
            if (!seen.ContainsKey(ps.ShotId))
            {
                // Checked in the source folder, because nothing has been copied yet.
                var hasOriginal = File.Exists(Path.Combine(sourceOriginals, ps.ShotId + ".png"));
                shotCounter++;
                // The pending flag is set only when the caller asks for it and an image exists;
                // BuildCreateRequestAsync refuses to build a request while any non-section shot
                // has it.
                shots.Add(new TourShot
                {
                    Id = ps.ShotId,
                    KindRaw = ps.DisplayType == "native" ? "native" : "browser",
                    Url = ps.StepUrl ?? string.Empty,
                    Label = (ShotLabel(ps.StepUrl, ps.Content) is { Length: > 0 } l)
                        ? l : $"Screenshot {shotCounter}",
                    HasOriginal = hasOriginal,
                    PersonalDataCheckPending = personalDataCheckPending && hasOriginal,
                });
                seen[ps.ShotId] = shots.Count - 1;
            }
            // Index = localSteps.Count keeps indices dense over non-section rows: push rows
            // [section, A, B] give A index 0 and B index 1. These defaults differ from
            // CreateAsync: Run "click", Position "bottom", and 50.0 for each marker coordinate.
            localSteps.Add(new TourLocalStep
            {
                Index = localSteps.Count,
                DisplayType = ps.DisplayType ?? string.Empty,
                Content = ps.Content ?? string.Empty,
                Trigger = ps.Trigger ?? string.Empty,
                Run = ps.Run ?? "click",
                Position = ps.Position ?? "bottom",
                ElementInfo = ps.ElementInfo ?? string.Empty,
                Fragile = ps.Fragile ?? false,
                InModal = ps.InModal ?? false,
                StepUrl = ps.StepUrl ?? string.Empty,
                MetaJson = ps.MetaJson ?? string.Empty,
                AppName  = ps.AppName  ?? string.Empty,
                ShotId = ps.ShotId,
                MarkerX = ps.MarkerX ?? 50.0,
                MarkerY = ps.MarkerY ?? 50.0,
            });
        }

        // The workspace is created only after every row has been parsed.
        var id = Guid.NewGuid().ToString();
        var dir = WorkspaceDir(id);
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "annotated"));
        Directory.CreateDirectory(Path.Combine(dir, "annotation_state"));
        Directory.CreateDirectory(Path.Combine(dir, "report"));
        var originalsDir = Path.Combine(dir, "originals");
        Directory.CreateDirectory(originalsDir);

        // Copies every png in the source originals folder under its own name, including files that
        // no step references.
        if (Directory.Exists(sourceOriginals))
            foreach (var src in Directory.EnumerateFiles(sourceOriginals, "*.png"))
                File.Copy(src, Path.Combine(originalsDir, Path.GetFileName(src)), overwrite: true);

        // Duplicate each original under its index name for the legacy lookup path.
        for (var i = 0; i < localSteps.Count; i++)
        {
            // i is the local step index, so two steps that share s00 produce 0.png and 1.png, both
            // copies of s00.png. HasOriginal is set on a step only when its source file exists.
            var sid = localSteps[i].ShotId;
            if (string.IsNullOrEmpty(sid)) continue;
            var src = Path.Combine(sourceOriginals, sid + ".png");
            if (File.Exists(src))
            {
                File.Copy(src, Path.Combine(originalsDir, $"{i}.png"), overwrite: true);
                localSteps[i].HasOriginal = true;
            }
        }

        // Used when the push name is null or whitespace.
        var defaultName = $"SOP {DateTimeOffset.Now:yyyy-MM-dd HH:mm}";
        var metadata = new TourLocalMetadata
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(push.Name) ? defaultName : push.Name,
            Summary = push.Summary ?? string.Empty,
            Description = push.Description ?? string.Empty,
            Url = push.Url,
            Steps = localSteps,
            Shots = shots,
            CreatedAt = DateTimeOffset.UtcNow,
            LastModifiedAt = DateTimeOffset.UtcNow,
            PendingUpload = true,
            NeedsSync = true,
        };

        await WriteMetadataAsync(dir, metadata);
        await PersistWorkspaceToFoxTourAsync(id);
        _logger.LogInformation("Ingested push tour {Id}: {Name} ({Shots} shots, {Steps} steps)",
            id, metadata.Name, shots.Count, localSteps.Count);
        return metadata;
    }

    // -------------------------------------------------------------- import

    public async Task<TourLocalMetadata> CreateFromMetadataAsync(
        TourLocalMetadata metadata,
        IReadOnlyDictionary<string, byte[]> originalsByShotId)
    {
        // The caller's object is changed in place and returned, so its old Id is lost.
        var id = Guid.NewGuid().ToString();
        metadata.Id = id;
        var dir = WorkspaceDir(id);
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "originals"));
        Directory.CreateDirectory(Path.Combine(dir, "annotated"));
        Directory.CreateDirectory(Path.Combine(dir, "annotation_state"));
        Directory.CreateDirectory(Path.Combine(dir, "report"));

        // Keys that fail IsValidShotId are skipped, so only names made of letters, digits, '_' and
        // '-' become files.
        foreach (var (shotId, bytes) in originalsByShotId)
        {
            if (!IsValidShotId(shotId)) continue;
            await File.WriteAllBytesAsync(Path.Combine(dir, "originals", shotId + ".png"), bytes);
        }

        // Legacy path: also write the same bytes as {index}.png for lookups by
        // step index.
        for (var i = 0; i < metadata.Steps.Count; i++)
        {
            // The file name here is the step index, so two steps on one shot write two copies of
            // the same bytes.
            var sid = metadata.Steps[i].ShotId;
            if (!string.IsNullOrEmpty(sid) && originalsByShotId.TryGetValue(sid, out var bytes))
                await File.WriteAllBytesAsync(Path.Combine(dir, "originals", $"{i}.png"), bytes);
        }

        // Flags such as PendingUpload are written exactly as the caller set them.
        await WriteMetadataAsync(dir, metadata);
        await PersistWorkspaceToFoxTourAsync(id);
        _logger.LogInformation("Imported remote tour {Id}: {Name} ({Shots} shots, {Steps} steps)",
            id, metadata.Name, metadata.Shots.Count, metadata.Steps.Count);
        return metadata;
    }

    // --------------------------------------------------------------- reads

    public async Task<List<TourLocalMetadata>> ListAllAsync()
    {
        // Only top-level .foxtour files in SopsRoot are scanned, not workspaces, so a tour that
        // exists only as a workspace is not listed.
        var result = new List<TourLocalMetadata>();

        var sopsRoot = SopsRoot;
        if (!Directory.Exists(sopsRoot))
            return result;

        foreach (var file in Directory.EnumerateFiles(sopsRoot, "*.foxtour", SearchOption.TopDirectoryOnly))
        {
            // Unreadable archives, archives without metadata.json and ids that fail IsValidTourId
            // are skipped. Each accepted file refreshes the cache, so later lookups by id find it.
            var meta = await TryReadMetadataFromFoxtourAsync(file);
            if (meta is null || !IsValidTourId(meta.Id))
                continue;
            // If two files carry the same id, the cache keeps whichever is enumerated last, but
            // both are returned.
            _canonicalPathById[meta.Id] = file;
            result.Add(meta);
        }

        // Newest LastModifiedAt first.
        return result.OrderByDescending(m => m.LastModifiedAt).ToList();
    }

    public async Task<TourLocalMetadata?> LoadMetadataAsync(string id)
    {
        // Extracts the .foxtour first if needed. Returns null when neither a workspace nor a
        // .foxtour exists, or when metadata.json cannot be parsed.
        await EnsureWorkspaceReadyAsync(id);
        return await TryLoadMetadataFromDirAsync(WorkspaceDir(id));
    }

    public async Task UpdateMetadataAsync(string id, TourLocalMetadata metadata)
    {
        // Returns silently when the tour has no workspace and no .foxtour to extract. The
        // timestamp is set on the caller's object.
        await EnsureWorkspaceReadyAsync(id);
        var dir = WorkspaceDir(id);
        if (!Directory.Exists(dir)) return;
        metadata.LastModifiedAt = DateTimeOffset.UtcNow;
        // The .foxtour is then rewritten, under a new file name if Name changed (see
        // ResolveTargetFileName).
        await WriteMetadataAsync(dir, metadata);
        await PersistWorkspaceToFoxTourAsync(id);
    }

    // ------------------------------------------------------------ images

    public async Task SaveOriginalByShotIdAsync(string tourId, string shotId, byte[] pngBytes)
    {
        // The image saves touch only the workspace. The .foxtour picks them up at the next
        // PersistWorkspaceToFoxTourAsync, for example through UpdateMetadataAsync or
        // MarkUploadedAsync.
        var p = Path.Combine(WorkspaceDir(tourId), "originals", shotId + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        await File.WriteAllBytesAsync(p, pngBytes);
    }

    public async Task SaveAnnotatedAsync(string tourId, string shotId, byte[] pngBytes)
    {
        // When present, an annotated image is used before the original, both for thumbnails and in
        // BuildCreateRequestAsync.
        var p = Path.Combine(WorkspaceDir(tourId), "annotated", shotId + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        await File.WriteAllBytesAsync(p, pngBytes);
    }

    public async Task<byte[]?> LoadAnnotatedAsync(string tourId, string shotId)
    {
        var p = Path.Combine(WorkspaceDir(tourId), "annotated", shotId + ".png");
        return File.Exists(p) ? await File.ReadAllBytesAsync(p) : null;
    }

    public async Task SaveAnnotationStateAsync(string tourId, string shotId, string stateJson)
    {
        // The JSON text is stored as given, with no parsing.
        var p = Path.Combine(WorkspaceDir(tourId), "annotation_state", shotId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        await File.WriteAllTextAsync(p, stateJson);
    }

    public async Task<string?> LoadAnnotationStateAsync(string tourId, string shotId)
    {
        var p = Path.Combine(WorkspaceDir(tourId), "annotation_state", shotId + ".json");
        return File.Exists(p) ? await File.ReadAllTextAsync(p) : null;
    }

    public async Task SaveReportImageAsync(string tourId, string shotId, byte[] pngBytes)
    {
        // BuildCreateRequestAsync sends this file as the report image; when it is absent, the
        // screenshot is sent instead.
        var p = Path.Combine(WorkspaceDir(tourId), "report", shotId + ".png");
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        await File.WriteAllBytesAsync(p, pngBytes);
    }

    // --------------------------------------------------------- foxtour io

    /// <summary>Brings the canonical .foxtour up to date with the workspace and
    /// writes its shareable copy (personal data covered) to the chosen destination.</summary>
    public async Task ExportAsFoxTourAsync(string tourId, string destPath)
    {
        // Refreshes the .foxtour only when a workspace with metadata exists; otherwise the
        // existing .foxtour is used as it is.
        var dir = WorkspaceDir(tourId);
        if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "metadata.json")))
            await PersistWorkspaceToFoxTourAsync(tourId);

        // Throws when no .foxtour is found, even after ResolveCanonicalPathAsync has rescanned
        // SopsRoot.
        var canonical = await ResolveCanonicalPathAsync(tourId)
            ?? throw new InvalidOperationException("This SOP has not been saved yet.");
        // The shareable copy is made from the canonical archive, not from the workspace folder.
        SopSharePrivacy.WriteShareableCopy(canonical, destPath);
    }

    public async Task<TourLocalMetadata?> ImportFoxTourAsync(string foxtourPath)
    {
        if (!File.Exists(foxtourPath))
            throw new FileNotFoundException("The selected file does not exist.", foxtourPath);

        // A new id means an import never lands on an existing workspace, even when the archive
        // carries the same id as a stored tour.
        var newId = Guid.NewGuid().ToString();
        var dir = WorkspaceDir(newId);
        Directory.CreateDirectory(dir);

        try
        {
            // ExtractToDirectory is synchronous, so it runs on the thread pool.
            await Task.Run(() => ZipFile.ExtractToDirectory(foxtourPath, dir));
        }
        catch (Exception ex)
        {
            // Bad archives shouldn't leave a stale workspace directory behind.
            try { Directory.Delete(dir, recursive: true); } catch { /* best effort */ }
            throw new InvalidOperationException("This file is not a valid .foxtour archive.", ex);
        }

        // metadata.json must sit at the archive root, which is where
        // PersistWorkspaceToFoxTourAsync puts it.
        var meta = await TryLoadMetadataFromDirAsync(dir);
        if (meta is null)
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw new InvalidOperationException("The .foxtour archive is missing its metadata.json.");
        }

        // Stamp the import so it doesn't collide with the original tour id, and
        // so cloud sync treats it as a brand-new unsaved record.
        meta.Id = newId;
        meta.OdooTourId = null;
        meta.NeedsSync = true;
        meta.PendingUpload = true;
        meta.LastModifiedAt = DateTimeOffset.UtcNow;
        // A blank name becomes "Imported SOP", "Demo" becomes "Demo (imported)", and "Demo
        // (imported)" is kept, so importing again does not stack suffixes.
        if (string.IsNullOrWhiteSpace(meta.Name))
        {
            meta.Name = "Imported SOP";
        }
        else if (!meta.Name.EndsWith(" (imported)", StringComparison.Ordinal))
        {
            meta.Name = $"{meta.Name} (imported)";
        }

        await WriteMetadataAsync(dir, meta);
        // Filed under a name built from the new Name; a clash with an existing file gets a number,
        // such as "Demo (imported) 2".
        await PersistWorkspaceToFoxTourAsync(newId);

        return meta;
    }

    public async Task MarkUploadedAsync(string id, int odooTourId)
    {
        // A non-positive id leaves the tour pending and unchanged.
        if (odooTourId <= 0) return;   // never persist the "no id" shape
        await EnsureWorkspaceReadyAsync(id);
        var dir = WorkspaceDir(id);
        // Reloads from disk instead of taking a caller's copy, so only the two flags and the link
        // id change.
        var meta = await TryLoadMetadataFromDirAsync(dir);
        if (meta is null) return;
        meta.PendingUpload = false;
        meta.NeedsSync = false;
        meta.OdooTourId = odooTourId;
        await WriteMetadataAsync(dir, meta);
        await PersistWorkspaceToFoxTourAsync(id);
    }

    public async Task DeleteAsync(string id)
    {
        // The tour lives both in its canonical .foxtour file and in the
        // workspace under %LocalAppData%\MelbeNor\tours\{id}. Deleting
        // only one would leave the tour visible after a "delete".
        var canonical = await ResolveCanonicalPathAsync(id);
        // The cache entry is dropped even if the delete fails, so the next lookup rescans
        // SopsRoot.
        if (canonical is not null)
        {
            try { File.Delete(canonical); } catch (Exception ex)
            { _logger.LogWarning(ex, "Failed to delete canonical tour file {Path}", canonical); }
            _canonicalPathById.TryRemove(id, out _);
        }

        // The workspace is removed even when no .foxtour was found. Failures are logged, not
        // thrown.
        var dir = WorkspaceDir(id);
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete tour workspace {Dir}", dir);
        }
    }

    public async Task<List<TourLocalMetadata>> GetPendingUploadsAsync()
    {
        // Pending means PendingUpload is set and there is no link id. The data comes from the
        // .foxtour files, so workspace edits that have not been persisted yet are not seen.
        var all = await ListAllAsync();
        return all.Where(m => m.PendingUpload && m.OdooTourId is null).ToList();
    }

    public async Task<RecordedTourCreateRequest> BuildCreateRequestAsync(string tourId, bool forCreate = false)
    {
        // An unknown tour yields an empty request with no steps instead of an exception.
        var metadata = await LoadMetadataAsync(tourId);
        if (metadata is null)
            return new RecordedTourCreateRequest(string.Empty, string.Empty, string.Empty, null, string.Empty, new List<RecordedTourStep>());

        // A screenshot still waiting for the personal-data check does not leave the PC.
        if (metadata.Shots.Any(s => s.KindRaw != "section" && s.PersonalDataCheckPending))
            throw new SopPersonalDataCheckPendingException();

        // Request steps follow the order of Shots, not Steps.Index. Shots [section "Intro", s00
        // with steps A and B, s01 with no steps] give Intro, A, B, and s01 is dropped.
        var apiSteps = new List<RecordedTourStep>();
        var shotIndex = 0;
        while (shotIndex < metadata.Shots.Count)
        {
            var shot = metadata.Shots[shotIndex];
            if (shot.KindRaw == "section")
            {
                // The label serves as both name and content; every other field is empty or false.
                apiSteps.Add(new RecordedTourStep
                {
                    DisplayType = "line_section",
                    Name = shot.Label,
                    Content = shot.Label,
                    Trigger = string.Empty,
                    Run = string.Empty,
                    Position = string.Empty,
                    ElementInfo = string.Empty,
                    StepUrl = string.Empty,
                    MetaJson = string.Empty,
                    AppName = string.Empty,
                    Fragile = false,
                    InModal = false,
                });
                shotIndex++;
                continue;
            }

            // Steps are matched by ShotId, so a step whose ShotId names no shot is never emitted.
            var shotSteps = metadata.Steps.Where(s => s.ShotId == shot.Id).ToList();
            if (shotSteps.Count == 0) { shotIndex++; continue; }

            // A shot whose attachment id is still known and unchanged is reused
            // as-is: no re-upload, just repeated ids on each of its steps.
            var needsUpload = forCreate || shot.IsDirtyScreenshot || shot.ScreenshotAttachmentId is null;
            string? screenshotBase64 = null;
            string? reportBase64 = null;

            if (needsUpload)
            {
                // Image choice: annotated, else original, else none, in which case
                // screenshotBase64 stays null.
                var originalPath = GetShotImagePath(tourId, shot.Id);

                var fileBytes = await LoadAnnotatedAsync(tourId, shot.Id);
                if (fileBytes is null && originalPath is not null)
                    fileBytes = await File.ReadAllBytesAsync(originalPath);

                if (fileBytes is not null)
                    screenshotBase64 = Convert.ToBase64String(fileBytes);

                var reportPath = Path.Combine(WorkspaceDir(tourId), "report", shot.Id + ".png");
                var reportBytes = File.Exists(reportPath) ? await File.ReadAllBytesAsync(reportPath) : null;
                // Without a report file, the screenshot's base64 is reused, which may itself be
                // null.
                reportBase64 = reportBytes is null ? screenshotBase64 : Convert.ToBase64String(reportBytes);
            }

            for (var i = 0; i < shotSteps.Count; i++)
            {
                var local = shotSteps[i];
                var step = new RecordedTourStep
                {
                    StepId = local.OdooStepId,
                    DisplayType = local.DisplayType,
                    Content = local.Content,
                    Trigger = local.Trigger,
                    Run = local.Run,
                    Position = local.Position,
                    ElementInfo = local.ElementInfo,
                    Fragile = local.Fragile,
                    InModal = local.InModal,
                    StepUrl = local.StepUrl,
                    MetaJson = local.MetaJson,
                    AppName = local.AppName,
                    ScreenshotGroup = shot.Id,
                    MarkerX = local.MarkerX,
                    MarkerY = local.MarkerY,
                };
                // When uploading, only the shot's first step carries the bytes. For a three-step
                // shot, steps 1 and 2 get only ScreenshotGroup and a null attachment id.
                if (i == 0 && needsUpload)
                {
                    step.ScreenshotB64 = screenshotBase64;
                    step.ReportImageB64 = reportBase64;
                    step.ScreenshotAttachmentId = null;
                }
                else
                {
                    step.ScreenshotAttachmentId = needsUpload ? null : shot.ScreenshotAttachmentId;
                }
                apiSteps.Add(step);
            }
            screenshotBase64 = null;   // Release large base64 from loop
            shotIndex++;
        }

        // Null Summary, Description and Url become empty strings; CategoryId is passed on as it
        // is.
        return new RecordedTourCreateRequest(
            metadata.Name,
            metadata.Summary ?? string.Empty,
            metadata.Description ?? string.Empty,
            metadata.CategoryId,
            metadata.Url ?? string.Empty,
            apiSteps);
    }

    /// <summary>Path of the shot's original image in the workspace, or null.</summary>
    public string? GetShotImagePath(string tourId, string shotId)
    {
        // Rejected ids give null before any path is built. Only the original is returned here,
        // never the annotated image.
        if (!IsValidShotId(shotId)) return null;
        var p = Path.Combine(WorkspaceDir(tourId), "originals", shotId + ".png");
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// Lookup order: workspace annotated, workspace original, then the annotated and original
    /// entries inside the cached .foxtour, read without extracting the workspace.
    /// </summary>
    public byte[]? GetShotThumbnailBytes(string tourId, string shotId)
    {
        if (!IsValidShotId(shotId)) return null;
        var workspaceDir = WorkspaceDir(tourId);
        var annotatedPath = Path.Combine(workspaceDir, "annotated", shotId + ".png");
        if (File.Exists(annotatedPath)) return File.ReadAllBytes(annotatedPath);
        var originalPath = Path.Combine(workspaceDir, "originals", shotId + ".png");
        if (File.Exists(originalPath)) return File.ReadAllBytes(originalPath);

        // Lazy loading fallback
        if (!_canonicalPathById.TryGetValue(tourId, out var zipPath) || !File.Exists(zipPath))
            return null;

        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            // Entry names use '/' separators, as written by CreateFromDirectory. Any read error
            // yields null.
            var entry = archive.GetEntry($"annotated/{shotId}.png")
                     ?? archive.GetEntry($"originals/{shotId}.png");
            if (entry is null) return null;
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    // ------------------------------------------------ workspace ↔ .foxtour lifecycle

    public async Task EnsureWorkspaceReadyAsync(string tourId)
    {
        // An invalid id does nothing, so later reads simply find no workspace.
        if (!IsValidTourId(tourId)) return;
        var dir = WorkspaceDir(tourId);
        // A workspace with metadata.json counts as ready and is not refreshed from the .foxtour,
        // even when the archive is newer.
        if (File.Exists(Path.Combine(dir, "metadata.json"))) return;

        // Resolved before taking the lock, because the lookup may rescan the whole SOPs folder.
        var canonicalPath = await ResolveCanonicalPathAsync(tourId);
        if (canonicalPath is null) return;

        await _lock.WaitAsync();
        try
        {
            // Checked again under the lock: two callers may both pass the first check, and the
            // second then finds the extracted metadata and returns. A partial folder without
            // metadata.json is removed, because extraction throws on files that already exist.
            if (File.Exists(Path.Combine(dir, "metadata.json"))) return;
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
            await Task.Run(() => ZipFile.ExtractToDirectory(canonicalPath, dir));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task PersistWorkspaceToFoxTourAsync(string tourId)
    {
        var dir = WorkspaceDir(tourId);
        // Without metadata.json there is nothing to zip, which is why every create path writes
        // metadata first.
        if (!File.Exists(Path.Combine(dir, "metadata.json"))) return;

        var meta = await TryLoadMetadataFromDirAsync(dir);
        if (meta is null) return;

        await _lock.WaitAsync();
        try
        {
            // Can differ from the cached path when the name has changed since the last save.
            var targetPath = ResolveTargetFileName(tourId, meta.Name);
            // The archive is built beside the target and moved over it afterwards, so the .foxtour
            // is replaced only once a whole new archive exists. A leftover temp file is deleted
            // because CreateFromDirectory throws when the destination already exists.
            var tmpZip = targetPath + ".tmp";
            if (File.Exists(tmpZip)) File.Delete(tmpZip);

            // With includeBaseDirectory false, metadata.json lands at the archive root, where
            // TryReadMetadataFromFoxtourAsync and ImportFoxTourAsync look for it.
            await Task.Run(() => ZipFile.CreateFromDirectory(dir, tmpZip, CompressionLevel.Optimal, false));

            // After a rename, the old file is deleted once the new archive exists, so the tour is
            // not listed twice. Delete failures are ignored.
            if (_canonicalPathById.TryGetValue(tourId, out var oldPath)
                && !string.Equals(oldPath, targetPath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(oldPath))
            {
                try { File.Delete(oldPath); } catch { }
            }

            // File.Move without overwrite throws when the target exists, so the old target is
            // deleted first.
            if (File.Exists(targetPath)) File.Delete(targetPath);
            File.Move(tmpZip, targetPath);

            // The cache now points at the new path for later resolves and renames.
            _canonicalPathById[tourId] = targetPath;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The tour's canonical .foxtour file in the SOPs folder.</summary>
    public Task<string?> GetCanonicalFilePathAsync(string tourId) =>
        ResolveCanonicalPathAsync(tourId);

    /// <summary>
    /// Maps a tour id to its .foxtour path. ListAllAsync and PersistWorkspaceToFoxTourAsync fill
    /// it, and DeleteAsync removes entries. It is touched outside the lock, hence concurrent. An
    /// entry can outlive its file, so readers check File.Exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _canonicalPathById = new();
    /// <summary>
    /// Requires 1–64 chars, each a letter, a digit, '_' or '-'. char.IsLetterOrDigit also accepts
    /// non-ASCII letters. "s00" passes; "../x" fails on '.' and '/'.
    /// </summary>
    internal static bool IsValidShotId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
        foreach (var c in id)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-') return false;
        return true;
    }

    /// <summary>
    /// Rejects blank ids, "." and "..", and ids with invalid file-name or separator characters, so
    /// an id names exactly one folder under WorkspaceRoot.
    /// </summary>
    private static bool IsValidTourId(string? id) =>
        !string.IsNullOrWhiteSpace(id)
        && id != "." && id != ".."
        && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && id.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar }) < 0;

    /// <summary>
    /// Trimmed content, cut to 48 chars, comes first. Otherwise the last URL segment is used after
    /// dropping the query and trailing slashes, so "a/b/c/?x=1" gives "c". Otherwise the result is
    /// empty and the caller numbers the shot.
    /// </summary>
    private static string ShotLabel(string? stepUrl, string? content)
    {
        var c = (content ?? string.Empty).Trim();
        if (c.Length > 0) return c.Length > 48 ? c[..48] : c;
        if (!string.IsNullOrWhiteSpace(stepUrl))
        {
            var path = stepUrl.Split('?')[0].TrimEnd('/');
            var last = path.Split('/').LastOrDefault();
            if (!string.IsNullOrEmpty(last)) return last;
        }
        return string.Empty;
    }

    /// <summary>Gets the exact filesystem path of the visible .foxtour file in the SOPs folder, checking memory cache first.</summary>
    private async Task<string?> ResolveCanonicalPathAsync(string id)
    {
        // A cache hit counts only if its file still exists. A miss rescans SopsRoot, which
        // refreshes the cache for every tour, and still returns null if the id is not found.
        if (_canonicalPathById.TryGetValue(id, out var path) && File.Exists(path))
            return path;
        await ListAllAsync();
        return _canonicalPathById.TryGetValue(id, out path) ? path : null;
    }

    private string ResolveTargetFileName(string id, string name)
    {
        // A name of "Demo" keeps the current "Demo.foxtour". A new name picks the first free one
        // of "Demo.foxtour", "Demo 2.foxtour", "Demo 3.foxtour" and so on.
        var sanitized = SanitizeFileName(string.IsNullOrWhiteSpace(name) ? "Untitled SOP" : name);
        if (_canonicalPathById.TryGetValue(id, out var existing)
            && string.Equals(Path.GetFileNameWithoutExtension(existing), sanitized, StringComparison.Ordinal)
            && File.Exists(existing))
        {
            return existing;
        }

        var sopsRoot = SopsRoot;
        var candidate = Path.Combine(sopsRoot, $"{sanitized}.foxtour");
        var suffix = 2;
        // The tour's own file is not taken, so a numbered name it already has is kept.
        while (File.Exists(candidate) && candidate != existing)
        {
            candidate = Path.Combine(sopsRoot, $"{sanitized} {suffix}.foxtour");
            suffix++;
        }
        return candidate;
    }

    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Tour";
        // Invalid characters become '-', then spaces and dots are trimmed from both ends: "A/B."
        // becomes "A-B", and "..." becomes "Tour".
        var sanitized = new string(name.Select(ch => Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '-' : ch).ToArray());
        sanitized = sanitized.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(sanitized) ? "Tour" : sanitized;
    }

    private async Task WriteMetadataAsync(string dir, TourLocalMetadata metadata)
    {
        // The lock makes writers take turns on the shared .tmp name. Writing to .tmp and then
        // moving it means readers see either the old or the new metadata.json in full.
        await _lock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(metadata, TourJsonContext.Default.TourLocalMetadata);
            var tmp = Path.Combine(dir, "metadata.json.tmp");
            await File.WriteAllTextAsync(tmp, json);
            File.Move(tmp, Path.Combine(dir, "metadata.json"), overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Normalizes a persisted Odoo link id: 0 is the "no id" shape, and a
    /// <c>&lt;= 0</c> value written by an older build must read back as unlinked.
    /// </summary>
    private static TourLocalMetadata? NormalizeLinkId(TourLocalMetadata? meta)
    {
        // 0 or -5 become null, while 42 and null are kept.
        if (meta is not null && meta.OdooTourId is <= 0) meta.OdooTourId = null;
        return meta;
    }

    private static async Task<TourLocalMetadata?> TryLoadMetadataFromDirAsync(string dir)
    {
        // Missing, unreadable or unparsable metadata gives null instead of an exception, so
        // callers treat a damaged tour as absent.
        var p = Path.Combine(dir, "metadata.json");
        if (!File.Exists(p)) return null;
        try
        {
            var json = await File.ReadAllTextAsync(p);
            return NormalizeLinkId(JsonSerializer.Deserialize(json, TourJsonContext.Default.TourLocalMetadata));
        }
        catch
        {
            return null;
        }
    }

    private static async Task<TourLocalMetadata?> TryReadMetadataFromFoxtourAsync(string foxtourPath)
    {
        try
        {
            // Only the metadata.json entry is read and decoded as UTF-8, so listing never extracts
            // the images.
            using var zip = ZipFile.OpenRead(foxtourPath);
            var entry = zip.GetEntry("metadata.json");
            if (entry is null) return null;
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            return NormalizeLinkId(JsonSerializer.Deserialize(json, TourJsonContext.Default.TourLocalMetadata));
        }
        catch
        {
            return null;
        }
    }
}
