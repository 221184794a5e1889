using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// Parsed body of a 409/413/429 response. The agent's contract puts
/// control flow into JSON (<c>missing</c>, <c>next_offset</c>,
/// <c>chunk_bytes</c>, <c>max_bytes</c>, <c>retry_after_s</c>) rather
/// than into HTTP headers, so parse generously and let callers read
/// the fields they care about.
/// </summary>
internal sealed record SyncErrorBody(
    [property: JsonPropertyName("error")] string? Error = null,
    [property: JsonPropertyName("message")] string? Message = null,
    [property: JsonPropertyName("next_offset")] long? NextOffset = null,
    [property: JsonPropertyName("chunk_bytes")] int? ChunkBytes = null,
    [property: JsonPropertyName("max_bytes")] long? MaxBytes = null,
    [property: JsonPropertyName("retry_after_s")] int? RetryAfterSeconds = null,
    [property: JsonPropertyName("missing")] List<string>? Missing = null);
