/*
 * Request and reply records for a pause call, mapped to snake_case JSON names by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// SessionId is nullable, so a request may carry no session number.
/// </summary>
internal sealed record SessionPauseRequest(
    [property: JsonPropertyName("session_id")] int? SessionId,
    [property: JsonPropertyName("action")] string Action
);

internal sealed record SessionPauseResponse(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("state")] string State
);
