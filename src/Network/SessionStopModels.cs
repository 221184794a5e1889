/*
 * Request and reply records for stopping a session, mapped to snake_case JSON names by
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

internal sealed record SessionStopRequest(
    [property: JsonPropertyName("session_id")] int? SessionId,
    [property: JsonPropertyName("notes")] string? Notes
);

/// <summary>
/// Duration is a double, and a missing or null timesheet_id leaves TimesheetId null.
/// </summary>
internal sealed record SessionStopResponse(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("duration")] double Duration,
    [property: JsonPropertyName("timesheet_id")] int? TimesheetId
);
