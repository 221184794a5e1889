using System.Collections.Generic;
using System.Text.Json;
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

/// <summary>Reads the error bodies of a save that refers to files by fingerprint.</summary>
internal static class SyncErrorBodies
{
    /// <summary>The error a save answers when it refers to a file the server has not got.</summary>
    internal const string FileMissingCode = "file_missing";

    /// <summary>
    /// The fingerprints a refused save names as missing, or null when the answer is not about
    /// missing files.
    /// </summary>
    internal static IReadOnlyList<string>? FileMissing(int? status, string? body)
    {
        if (status is not (>= 400 and < 500) || string.IsNullOrWhiteSpace(body)) return null;
        SyncErrorBody? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize(body, OdooJsonContext.Default.SyncErrorBody);
        }
        catch (JsonException)
        {
            return null;
        }
        if (parsed is null) return null;
        return parsed.Error == FileMissingCode || parsed.Missing is { Count: > 0 } ? parsed.Missing ?? [] : null;
    }
}
