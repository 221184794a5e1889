/*
 * Declares a two-step resumable upload: begin a file, then put its chunks.
 */
namespace MelbeNor.Network;

internal interface ISyncFileTransport
{
    Task<SyncFileBeginResponse> BeginFileAsync(SyncFileBeginRequest request, CancellationToken ct = default);
    /// <summary>
    /// The offset gives where in the file the chunk belongs.
    /// </summary>
    Task<SyncFilePutResponse> PutFileChunkAsync(
        string uploadId, long offset, ReadOnlyMemory<byte> chunk, CancellationToken ct = default);
}
