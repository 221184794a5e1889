using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>Response from <c>PUT /api/sync/file/{upload_id}</c> — either a
/// deferral (upload still in progress or mid-finalize) or a completion
/// (<see cref="Sha256"/> present + <c>status == "complete"</c>).</summary>
internal sealed record SyncFilePutResponse(
    [property: JsonPropertyName("next_offset")] long? NextOffset = null,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("sha256")] string? Sha256 = null);
