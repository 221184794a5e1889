using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeNor.Network;

/// <summary>
/// Owns the sync-uploads queue: one `queue.json` behind a lock, with every mutation persisted
/// atomically. Keeping this on disk is what makes the identity guarantee below hold across a process
/// restart and not just inside one.
/// </summary>
internal sealed class SyncUploadStore
{
    private readonly string _root;
    private readonly object _gate = new();

    /// <summary>Null until the first access: loading and sweeping the blob tree touches disk, and the
    /// shell constructs these eagerly at startup.</summary>
    private SyncUploadQueueState? _state;

    internal SyncUploadStore(string root)
    {
        _root = root;
    }

    /// <summary>
    /// The environment variable, when set, replaces the per-user default location.
    /// </summary>
    internal static string DefaultRoot =>
        Environment.GetEnvironmentVariable("CALDAFEN_SYNC_UPLOADS_ROOT")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelbeNor",
            "sync-uploads");

    private string QueuePath => Path.Combine(_root, "queue.json");
    private string BlobDir => Path.Combine(_root, "blobs");

    internal string BlobPath(string sha256) => Path.Combine(BlobDir, sha256);

    internal T Mutate<T>(Func<SyncUploadQueueState, T> change)
    {
        lock (_gate)
        {
            var state = LoadLocked();
            var result = change(state);
            SaveLocked(state);
            return result;
        }
    }

    internal T Read<T>(Func<SyncUploadQueueState, T> read)
    {
        lock (_gate)
        {
            // The delegate sees the live cached state. Whatever it returns must be a value or a
            // copy, as Entry does with Clone, or it escapes the lock.
            return read(LoadLocked());
        }
    }

    /// <summary>
    /// Writes a blob under its hash unless one of the same length is already there. The bytes go to a
    /// temporary file first and are then moved into place.
    /// </summary>
    internal void WriteBlobIfMissing(string sha256, byte[] bytes)
    {
        var target = BlobPath(sha256);
        // The name is the content hash, so a blob of matching length is taken to be these bytes.
        // The file at the target only ever appears through the move below, never half-written.
        if (File.Exists(target) && new FileInfo(target).Length == bytes.Length)
        {
            return;
        }

        Directory.CreateDirectory(BlobDir);
        var temp = target + ".tmp";
        File.WriteAllBytes(temp, bytes);
        // A crash before the move leaves only the ".tmp" file. Its name is never a queue key, so
        // the sweep on the next first load deletes it.
        File.Move(temp, target, overwrite: true);
    }

    internal bool HasBlob(string sha256) => File.Exists(BlobPath(sha256));

    /// <summary>Removes a blob, tolerating the race where something else got there first.</summary>
    internal void DeleteBlob(string sha256)
    {
        try
        {
            File.Delete(BlobPath(sha256));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private SyncUploadQueueState LoadLocked()
    {
        // After the first load the cached state is authoritative, and queue.json is never re-read
        // while this store lives.
        if (_state is not null)
        {
            return _state;
        }

        try
        {
            if (File.Exists(QueuePath))
            {
                _state = JsonSerializer.Deserialize(File.ReadAllText(QueuePath), SyncUploadJsonContext.Default.SyncUploadQueueState);
            }
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable queue starts over empty. The sweep below then deletes every blob,
            // since none of them has a row.
            _state = null;
        }

        // Deserialize yields null for a literal "null" document, so this covers that case as well
        // as a missing or unreadable file.
        _state ??= new SyncUploadQueueState();
        // Null file rows are dropped and null tour lists become empty. Callers never have to
        // null-check either map.
        _state.Files = new Dictionary<string, SyncFileEntry>(
            (_state.Files ?? new Dictionary<string, SyncFileEntry>()).Where(kv => kv.Value is not null), StringComparer.Ordinal);
        _state.Tours = new Dictionary<string, List<string>>(
            (_state.Tours ?? new Dictionary<string, List<string>>()).Select(kv => KeyValuePair.Create(kv.Key, kv.Value ?? [])),
            StringComparer.Ordinal);
        // This runs only when the state is first loaded, not on every access.
        SweepStrayBlobsLocked(_state);
        return _state;
    }

    /// <summary>
    /// Drops any blob the journal no longer refers to. A torn queue write or a crash between blob and
    /// row both leave one behind, and nothing else would ever reclaim it.
    /// </summary>
    private void SweepStrayBlobsLocked(SyncUploadQueueState state)
    {
        try
        {
            if (!Directory.Exists(BlobDir))
            {
                return;
            }

            foreach (var path in Directory.EnumerateFiles(BlobDir))
            {
                // The match is ordinal on the bare file name. Leftover ".tmp" files never match,
                // so they are deleted too.
                if (!state.Files.ContainsKey(Path.GetFileName(path)))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void SaveLocked(SyncUploadQueueState state)
    {
        Directory.CreateDirectory(_root);
        var temp = QueuePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, SyncUploadJsonContext.Default.SyncUploadQueueState));
        // The old queue.json stays whole until this move replaces it, so a crash mid-write keeps
        // the previous journal.
        File.Move(temp, QueuePath, overwrite: true);
    }
}

/// <summary>Progress for one tour's photo transfer, as the banner and Home show it.</summary>
internal sealed record SyncUploadResult(SyncUploadOutcome Outcome, int Done, int Total, string? Message = null);

/// <summary>
/// A service reference to a staged frame, identified by the hash of its bytes.
/// </summary>
internal readonly record struct SyncFileRef(string Sha256, long Size, string Mime);

/// <summary>
/// The client half of the shared file store: stages bytes under their sha, moves them to the service
/// over the resumable protocol, and reports whether a copy is durable there.
/// </summary>
internal sealed partial class FileUploader
{
    /// <summary>
    /// Within one UploadAsync call, at most this many files are in flight at once.
    /// </summary>
    internal const int MaxParallel = 2;
    /// <summary>
    /// 1,048,576 bytes is 1 MiB. The bounds below are 65,536 (64 KiB) and 8,388,608 (8 MiB).
    /// </summary>
    internal const int DefaultChunkBytes = 1_048_576;
    internal const int MinChunkBytes = 64 * 1024;
    internal const int MaxChunkBytes = 8 * 1_048_576;

    /// <summary>
    /// How many times one file may refuse a hash before it is failed outright.
    /// </summary>
    internal const int MaxHashRestarts = 3;

    internal const string QuotaMessage = "Too many files are waiting on the server. They'll be sent once the earlier ones are filed.";
    internal const string WaitingMessage = "Screenshots are still uploading. They'll continue when the connection is back.";

    private readonly ISyncFileTransport _transport;
    private readonly SyncUploadStore _store;

    /// <summary>
    /// Invoked from the worker thread. Subscribers own marshalling to the dispatcher.
    /// </summary>
    internal event Action<string, int, int>? ProgressChanged;

    internal FileUploader(ISyncFileTransport transport, SyncUploadStore store)
    {
        _transport = transport;
        _store = store;
    }

    internal static string Sha256Hex(byte[] bytes)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Recognises PNG, JPEG and WebP by their leading bytes; anything else is reported as
    /// application/octet-stream.
    /// </summary>
    internal static string SniffImageMime(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            return "image/png";
        }

        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
        {
            return "image/jpeg";
        }

        // Bytes 4–7 of a WebP header hold a length and are not checked.
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P')
        {
            return "image/webp";
        }

        return "application/octet-stream";
    }

    internal static string ExtensionFor(string mime) => mime switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        _ => ".bin",
    };

    /// <summary>
    /// Hashes and stores the bytes, returning the service reference. Safe to call on bytes that are
    /// already staged — the hash is the key and a second write is a no-op — which is what lets a
    /// failed upload be retried by capturing the same photo again.
    /// </summary>
    internal SyncFileRef Stage(byte[] bytes, string baseName)
    {
        // The key is the lowercase hex digest. If the same bytes are staged again, the earlier
        // name and mime are kept unless that entry had failed.
        var sha = Sha256Hex(bytes);
        var mime = SniffImageMime(bytes);
        var name = baseName + ExtensionFor(mime);

        _store.Mutate(
            state =>
            {
                // Keep whatever it has already learned about the file. Resetting an in-flight upload to
                // pending because a second tour referenced the same bytes would throw away a live
                // offset, and a settled one would be uploaded again for nothing.
                if (state.Files.TryGetValue(sha, out var existing))
                {
                    // Only a failed entry is replaced, so the bytes get another chance.
                    if (existing.State != SyncFileState.Failed)
                    {
                        return 0;
                    }
                }

                // A fresh entry also resets Restarts, UploadId and Offset to their defaults.
                state.Files[sha] = new SyncFileEntry { Sha256 = sha, Size = bytes.Length, Mime = mime, Name = name };
                return 0;
            });

        // The row is journalled before the blob is written. A crash in between leaves a row whose
        // blob is absent.
        _store.WriteBlobIfMissing(sha, bytes);
        return new SyncFileRef(sha, bytes.Length, mime);
    }

    /// <summary>Records which frames a tour depends on, so its photos can be counted as they land.</summary>
    internal void TrackTour(string tourId, IEnumerable<string> shas)
    {
        // Duplicate captures count once, and the new list replaces any earlier one for this tour.
        var distinct = shas.Distinct(StringComparer.Ordinal).ToList();
        _store.Mutate(state => state.Tours[tourId] = distinct);
        RaiseProgress(tourId);
    }

    /// <summary>
    /// Called once a tour is terminal. Drops its mapping and any blob no other tour still refers to.
    /// Journalled before the blobs go, so a crash in between can only *keep* a file, never lose one
    /// that some case still references.
    /// </summary>
    internal void ForgetTour(string tourId)
    {
        var deleted = _store.Mutate(state =>
        {
            state.Tours.Remove(tourId);
            // Any file no remaining tour lists is eligible. That includes files that were staged
            // but never tracked by any tour.
            var inUse = state.Tours.Values.SelectMany(v => v).ToHashSet(StringComparer.Ordinal);
            var eligible = state.Files.Keys.Where(k => !inUse.Contains(k)).ToList();
            foreach (var sha in eligible)
            {
                state.Files.Remove(sha);
            }

            return eligible;
        });

        foreach (var sha in deleted)
        {
            _store.DeleteBlob(sha);
        }
    }

    /// <summary>Every tour that still has photos outstanding, for the idle-time retry.</summary>
    internal IReadOnlyList<string> PendingTours =>
        _store.Read(s => s.Tours.Keys.ToList());

    internal SyncFileEntry? Entry(string sha256) =>
        _store.Read(s => s.Files.TryGetValue(sha256, out var entry) ? Clone(entry) : null);

    /// <summary>(complete, total) for a tour, or null when it has no references.</summary>
    internal (int Done, int Total)? Progress(string tourId) =>
        _store.Read(
            state =>
            {
                // An empty list gives null, not (0, 0), so RaiseProgress stays silent for it.
                if (!state.Tours.TryGetValue(tourId, out var refs) || refs.Count == 0)
                {
                    return ((int, int)?)null;
                }

                // A reference with no file row counts as not done.
                var done = refs.Count(s => state.Files.TryGetValue(s, out var entry)
                    && entry.State == SyncFileState.Complete);
                return (done, refs.Count);
            });

    /// <summary>
    /// Resets the given frames to pending without an upload session, so they are sent again from the
    /// start.
    /// </summary>
    internal void MarkMissing(IEnumerable<string> shas)
    {
        _store.Mutate(
            state =>
            {
                foreach (var sha in shas)
                {
                    // Unknown hashes are skipped silently.
                    if (state.Files.TryGetValue(sha, out var entry))
                    {
                        entry.State = SyncFileState.Pending;
                        entry.UploadId = null;
                        entry.Offset = 0;
                        entry.Failure = null;
                        entry.Restarts = 0;
                    }
                }

                return 0;
            });
    }

    /// <summary>
    /// Ensures every given frame is durable on the service. Up to <see cref="MaxParallel"/> files in
    /// flight; each file's own chunks stay sequential.
    /// </summary>
    internal async Task<SyncUploadResult> UploadAsync(IReadOnlyCollection<string> shas, string? tourId = null, CancellationToken ct = default)
    {
        var distinct = shas.Distinct(StringComparer.Ordinal).ToList();
        // The semaphore is local to this call. The cap of 2 holds within one call, not across
        // concurrent calls.
        using var gate = new SemaphoreSlim(MaxParallel);

        var results = await Task.WhenAll(
            distinct.Select(
                async sha =>
                {
                    // Cancellation while waiting throws before the try, so nothing is released
                    // that was never taken.
                    await gate.WaitAsync(ct);
                    try
                    {
                        var result = await UploadOneAsync(sha, ct);
                        if (tourId is not null)
                        {
                            RaiseProgress(tourId);
                        }

                        return result;
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));

        // This counts from the store, not from this call's results. Files that were already
        // complete count as done.
        var done = distinct.Count(s => Entry(s)?.State == SyncFileState.Complete);

        // Precedence decides whether a tour's stash may be erased, so it is spelled out rather than
        // left to whichever file happened to sort first: Unavailable outranks everything, then Failed,
        // then Waiting.
        if (results.Any(r => r.Outcome == SyncUploadOutcome.Unavailable))
        {
            return new SyncUploadResult(SyncUploadOutcome.Unavailable, done, distinct.Count);
        }

        var failed = results.Where(r => r.Outcome == SyncUploadOutcome.Failed).ToList();
        if (failed.Count > 0)
        {
            // Only the first failure's message is surfaced.
            return new SyncUploadResult(SyncUploadOutcome.Failed, done, distinct.Count, failed[0].Message);
        }

        if (results.Any(r => r.Outcome == SyncUploadOutcome.Waiting))
        {
            // If any file hit the server quota, that message wins over the generic waiting one.
            var quota = results.Any(r => r.Message == QuotaMessage);
            return new SyncUploadResult(SyncUploadOutcome.Waiting, done, distinct.Count, quota ? QuotaMessage : WaitingMessage);
        }

        return new SyncUploadResult(SyncUploadOutcome.Complete, done, distinct.Count);
    }

    private static Next Classify(SyncFileException ex)
    {
        // Keyed on the structured `error` code first, and only then on the status: several recovery
        // decisions share a status.
        return ex.Code switch
        {
            "hash_mismatch" => Next.Restart,
            "offset_mismatch" => Next.BeginAgain,
            "not_found" => Next.BeginAgain,
            "chunk_too_large" => Next.SmallerChunks,
            "quota_exceeded" => Next.Quota,
            "rate_limited" => Next.Wait,
            "sync_disabled" or "bearer_required" => Next.Unavailable,
            _ when ex.Status >= 500 => Next.Wait,
            _ when ex.Status is 429 => Next.Wait,
            _ when ex.Status is 401 or 402 or 403 or 404 or 405 && !string.IsNullOrEmpty(ex.Code) => Next.Fail,
            _ when ex.Status is 401 or 403 => Next.Unavailable,
            _ when ex.Status is 404 or 405 => Next.Unavailable,
            _ => Next.Fail,
        };
    }

    private (SyncUploadOutcome Outcome, string? Message) Fail(string sha, string? reason)
    {
        // A blank reason is replaced so the banner always has text.
        var message = string.IsNullOrWhiteSpace(reason) ? "A screenshot couldn't be sent." : reason;
        _store.Mutate(
            state =>
            {
                if (state.Files.TryGetValue(sha, out var entry))
                {
                    entry.State = SyncFileState.Failed;
                    entry.Failure = message;
                }

                return 0;
            });
        return (SyncUploadOutcome.Failed, message);
    }

    private void MarkComplete(string sha)
    {
        _store.Mutate(
            state =>
            {
                if (state.Files.TryGetValue(sha, out var entry))
                {
                    entry.State = SyncFileState.Complete;
                    // Setting Offset to Size means a completed file reads as fully sent.
                    entry.Offset = entry.Size;
                    entry.Failure = null;
                }

                return 0;
            });
    }

    private void SetUploading(string sha, string uploadId, long offset)
    {
        _store.Mutate(
            state =>
            {
                if (state.Files.TryGetValue(sha, out var entry))
                {
                    entry.State = SyncFileState.Uploading;
                    entry.UploadId = uploadId;
                    entry.Offset = offset;
                }

                return 0;
            });
    }

    private void SetPending(string sha)
    {
        _store.Mutate(
            state =>
            {
                if (state.Files.TryGetValue(sha, out var entry))
                {
                    // Unlike MarkMissing, this keeps UploadId and Offset.
                    entry.State = SyncFileState.Pending;
                }

                return 0;
            });
    }

    private int Bump(string sha) => _store.Mutate(
        state =>
        {
            if (!state.Files.TryGetValue(sha, out var entry))
            {
                // A vanished row reports int.MaxValue, which is above any restart limit.
                return int.MaxValue;
            }

            entry.Restarts++;
            // The upload session is kept, and only the offset is rewound.
            entry.Offset = 0;
            return entry.Restarts;
        });

    private void RaiseProgress(string tourId)
    {
        if (Progress(tourId) is { } p)
        {
            // This runs on the caller's thread, which during UploadAsync is a worker thread.
            ProgressChanged?.Invoke(tourId, p.Done, p.Total);
        }
    }

    private static SyncFileEntry Clone(SyncFileEntry e)
    {
        return new SyncFileEntry
        {
            Sha256 = e.Sha256,
            Size = e.Size,
            Mime = e.Mime,
            Name = e.Name,
            Purpose = e.Purpose,
            Variant = e.Variant,
            State = e.State,
            UploadId = e.UploadId,
            Offset = e.Offset,
            Failure = e.Failure,
            Restarts = e.Restarts,
        };
    }

    private enum Next
    {
        Restart,
        BeginAgain,
        SmallerChunks,
        Quota,
        Wait,
        Unavailable,
        Fail,
    }
}
