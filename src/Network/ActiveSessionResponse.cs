/*
 * Records that System.Text.Json fills from a session reply. Each generated property is bound to
 * its snake_case JSON name through the JsonPropertyName attribute, so the C# names can differ from
 * the wire names.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

internal sealed record ActiveSessionResponse(
    [property: JsonPropertyName("session")] ActiveSession? Session
);

/// <summary>
/// Start and pause times stay as raw strings, and no date parsing happens here.
/// </summary>
internal sealed record ActiveSession(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("project_id")] int? ProjectId,
    [property: JsonPropertyName("project_name")] string? ProjectName,
    [property: JsonPropertyName("task_id")] int? TaskId,
    [property: JsonPropertyName("task_name")] string? TaskName,
    [property: JsonPropertyName("start_time")] string StartTime,
    [property: JsonPropertyName("pause_time")] string? PauseTime,
    [property: JsonPropertyName("total_paused_seconds")] int TotalPausedSeconds
);
