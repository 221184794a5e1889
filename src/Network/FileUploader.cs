namespace MelbeNor.Network;

/// <summary>The resumable transfer of one staged file.</summary>
internal sealed partial class FileUploader
{
    /// <summary>How many times one call begins an upload again before it gives up on the file.</summary>
    private const int MaxBeginAgain = 3;

    /// <summary>
    /// Moves one staged file to the server: begins an upload unless one is open, then sends the
    /// blob from the server's offset in chunks until the server says it is complete. A refusal is
    /// handled as <see cref="Classify"/> decides; a dropped connection leaves the file pending,
    /// with its upload and offset kept for the next try.
    /// </summary>
    private async Task<(SyncUploadOutcome Outcome, string? Message)> UploadOneAsync(string sha, CancellationToken ct)
    {
        var chunkBytes = DefaultChunkBytes;
        var beginAgain = 0;
        while (true)
        {
            var entry = Entry(sha);
            if (entry is null) return Fail(sha, null);
            if (entry.State == SyncFileState.Complete) return (SyncUploadOutcome.Complete, null);
            if (!_store.HasBlob(sha)) return Fail(sha, "A screenshot is missing from this computer.");

            try
            {
                var uploadId = entry.UploadId;
                var offset = entry.Offset;
                if (uploadId is null)
                {
                    var begun = await _transport.BeginFileAsync(new SyncFileBeginRequest(
                        sha, entry.Size, entry.Mime ?? "application/octet-stream", entry.Name, entry.Purpose, entry.Variant), ct);
                    if (begun.Status == "complete")
                    {
                        MarkComplete(sha);
                        return (SyncUploadOutcome.Complete, null);
                    }
                    chunkBytes = Math.Clamp(begun.ChunkBytes > 0 ? begun.ChunkBytes : DefaultChunkBytes, MinChunkBytes, MaxChunkBytes);
                    (uploadId, offset) = (begun.UploadId, begun.NextOffset);
                    SetUploading(sha, uploadId, offset);
                }

                await using var blob = File.OpenRead(_store.BlobPath(sha));
                var buffer = new byte[chunkBytes];
                while (true)
                {
                    blob.Seek(offset, SeekOrigin.Begin);
                    var read = await blob.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
                    var put = await _transport.PutFileChunkAsync(uploadId, offset, buffer.AsMemory(0, read), ct);
                    if (put.Status == "complete")
                    {
                        MarkComplete(sha);
                        return (SyncUploadOutcome.Complete, null);
                    }
                    if (read == 0) return Fail(sha, "The server did not confirm a screenshot it was sent whole.");
                    offset = put.NextOffset ?? offset + read;
                    SetUploading(sha, uploadId, offset);
                }
            }
            catch (SyncFileException ex)
            {
                switch (Classify(ex))
                {
                    case Next.Restart:
                        if (Bump(sha) > MaxHashRestarts) return Fail(sha, ex.Message);
                        continue;
                    case Next.BeginAgain:
                        if (++beginAgain > MaxBeginAgain) return Fail(sha, ex.Message);
                        _store.Mutate(state =>
                        {
                            if (state.Files.TryGetValue(sha, out var e)) (e.UploadId, e.Offset) = (null, 0);
                            return 0;
                        });
                        continue;
                    case Next.SmallerChunks:
                        if (chunkBytes <= MinChunkBytes) return Fail(sha, ex.Message);
                        chunkBytes = Math.Clamp(ex.Body?.ChunkBytes ?? chunkBytes / 2, MinChunkBytes, chunkBytes - 1);
                        continue;
                    case Next.Quota:
                        SetPending(sha);
                        return (SyncUploadOutcome.Waiting, QuotaMessage);
                    case Next.Wait:
                        SetPending(sha);
                        return (SyncUploadOutcome.Waiting, WaitingMessage);
                    case Next.Unavailable:
                        return (SyncUploadOutcome.Unavailable, ex.Message);
                    default:
                        return Fail(sha, ex.Message);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                SetPending(sha);
                return (SyncUploadOutcome.Waiting, WaitingMessage);
            }
        }
    }
}
