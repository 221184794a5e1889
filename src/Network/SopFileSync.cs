using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// Saves a SOP by fingerprint: its step images are staged and uploaded through the resumable file
/// store first, and the save then names each image by its SHA-256 instead of carrying it as
/// base64. Used only when the server says it reads fingerprints.
/// </summary>
internal sealed class SopFileSync
{
    private readonly FileUploader _uploader;
    private readonly Func<CancellationToken, Task<WhoAmIResponse?>> _whoAmI;
    private readonly Func<string> _accountKey;
    private readonly ILogger? _logger;
    private readonly ConcurrentDictionary<string, bool> _readsFingerprints = new(StringComparer.Ordinal);

    /// <param name="accountKey">Server and database, so the server's answer is remembered per account.</param>
    public SopFileSync(FileUploader uploader, Func<CancellationToken, Task<WhoAmIResponse?>> whoAmI, Func<string> accountKey, ILogger? logger)
    {
        _uploader = uploader;
        _whoAmI = whoAmI;
        _accountKey = accountKey;
        _logger = logger;
    }

    /// <summary>Whether the server files images by fingerprint; a server that cannot be asked does not.</summary>
    internal async Task<bool> ReadsFingerprintsAsync(CancellationToken ct)
    {
        var key = _accountKey();
        if (_readsFingerprints.TryGetValue(key, out var known)) return known;
        if (await _whoAmI(ct) is not { } whoAmI) return false;
        return _readsFingerprints[key] = whoAmI.Sync?.Files?.FileRefs is { Count: > 0 };
    }

    /// <summary>
    /// Uploads the tour's images, then sends the save with their fingerprints. When the server
    /// answers that it lacks some of them, those are uploaded again and the save is sent once more
    /// with their bodies kept beside the fingerprints.
    /// </summary>
    internal async Task<RecordedTourCreateResponse> SaveAsync(
        string localId,
        RecordedTourCreateRequest payload,
        Func<RecordedTourCreateRequest, CancellationToken, Task<RecordedTourCreateResponse>> send,
        Func<Exception, IReadOnlyList<string>?> fileMissingOf,
        CancellationToken ct)
    {
        var staged = new List<(RecordedTourStep Step, string? Shot, string? Report)>();
        foreach (var step in payload.Steps)
        {
            var shot = Stage(step.ScreenshotB64, $"{localId}-{step.ScreenshotGroup}");
            var report = Stage(step.ReportImageB64, $"{localId}-{step.ScreenshotGroup}-report");
            staged.Add((step, shot, report));
        }
        var shas = staged.SelectMany(s => new[] { s.Shot, s.Report }).OfType<string>().ToList();
        _uploader.TrackTour(localId, shas);
        await UploadAsync(shas, localId, ct);

        RecordedTourCreateResponse result;
        try
        {
            result = await send(ByFingerprint(payload, staged, new HashSet<string>()), ct);
        }
        catch (Exception ex) when (fileMissingOf(ex) is { } missing)
        {
            _logger?.LogInformation("Server lacks {Count} file(s) of tour {Id}; sending them again", missing.Count, localId);
            var again = missing.Count > 0 ? missing : shas;
            _uploader.MarkMissing(again);
            await UploadAsync(again, localId, ct);
            result = await send(ByFingerprint(payload, staged, again.ToHashSet(StringComparer.Ordinal)), ct);
        }
        _uploader.ForgetTour(localId);
        return result;
    }

    internal Task ForgetAsync(string localId)
    {
        _uploader.ForgetTour(localId);
        return Task.CompletedTask;
    }

    private string? Stage(string? b64, string name) =>
        string.IsNullOrEmpty(b64) ? null : _uploader.Stage(Convert.FromBase64String(b64), name).Sha256;

    private async Task UploadAsync(IReadOnlyCollection<string> shas, string localId, CancellationToken ct)
    {
        var result = await _uploader.UploadAsync(shas, localId, ct);
        if (result.Outcome == SyncUploadOutcome.Complete) return;
        var reason = result.Outcome switch
        {
            SyncUploadOutcome.Unavailable => SopFileSyncReason.Unavailable,
            SyncUploadOutcome.Waiting => SopFileSyncReason.Waiting,
            _ => SopFileSyncReason.Failed,
        };
        throw new SopFileSyncException(reason, result.Message ?? "The SOP's screenshots couldn't be sent.");
    }

    /// <summary>The save with fingerprints for images; bodies stay only for the hashes in <paramref name="keep"/>.</summary>
    private static RecordedTourCreateRequest ByFingerprint(
        RecordedTourCreateRequest payload, List<(RecordedTourStep Step, string? Shot, string? Report)> staged, ISet<string> keep) =>
        payload with
        {
            Steps = staged.Select(s => new RecordedTourStep
            {
                StepId = s.Step.StepId, Name = s.Step.Name, DisplayType = s.Step.DisplayType, Content = s.Step.Content,
                Trigger = s.Step.Trigger, Run = s.Step.Run, Position = s.Step.Position, ElementInfo = s.Step.ElementInfo,
                Fragile = s.Step.Fragile, InModal = s.Step.InModal, StepUrl = s.Step.StepUrl, MetaJson = s.Step.MetaJson,
                AppName = s.Step.AppName, ScreenshotGroup = s.Step.ScreenshotGroup, MarkerX = s.Step.MarkerX, MarkerY = s.Step.MarkerY,
                ScreenshotAttachmentId = s.Step.ScreenshotAttachmentId,
                ScreenshotSha256 = s.Shot,
                ReportImageSha256 = s.Report,
                ScreenshotB64 = s.Shot is not null && keep.Contains(s.Shot) ? s.Step.ScreenshotB64 : null,
                ReportImageB64 = s.Report is not null && keep.Contains(s.Report) ? s.Step.ReportImageB64 : null,
            }).ToList(),
        };
}
