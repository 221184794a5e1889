using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>Response from <c>POST /api/sync/file/begin</c>.</summary>
internal sealed record SyncFileBeginResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("upload_id")] string UploadId,
    [property: JsonPropertyName("next_offset")] long NextOffset,
    [property: JsonPropertyName("chunk_bytes")] int ChunkBytes);
