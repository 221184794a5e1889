using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// One item of the recorded tour list.
/// Example: {"id": 42, "name": "Patient record form loading", "summary": "Step description",
///           "step_count": 7, "write_date": "2024-01-15 10:30:00"}.
/// </summary>
internal sealed record RecordedTourListItem(
    [property: JsonPropertyName("id")]         int    Id,
    [property: JsonPropertyName("name")]       string Name,
    [property: JsonPropertyName("summary")]    string Summary,
    [property: JsonPropertyName("step_count")] int    StepCount,
    [property: JsonPropertyName("write_date")] string WriteDate);

/// <summary>
/// Recorded tour list response.
/// Example: {"tours": [{...}, ...], "total": 5}.
/// </summary>
internal sealed record RecordedTourListResponse(
    [property: JsonPropertyName("tours")] List<RecordedTourListItem> Tours,
    [property: JsonPropertyName("total")] int Total);

/// <summary>
/// Single step inside a recorded tour fetch response.
/// </summary>
internal sealed class RecordedTourFetchStep
{
    /// <summary>
    /// Set by System.Text.Json through the public setters, so this type needs a parameterless
    /// constructor; a step missing "step_id" or "sequence" deserializes as 0 rather than failing.
    /// </summary>
    [JsonPropertyName("step_id")]
    public int StepId { get; set; }

    /// <summary>
    /// Position of the step within its tour; the steps list arrives as sent, and nothing in this
    /// type reorders it by this value.
    /// </summary>
    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }

    /// <summary>
    /// Declared non-nullable but only silenced with null!; if the server omits "display_type" the
    /// property stays null despite its type.
    /// </summary>
    [JsonPropertyName("display_type")]
    public string DisplayType { get; set; } = null!;

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("trigger")]
    public string? Trigger { get; set; }

    [JsonPropertyName("run")]
    public string? Run { get; set; }

    [JsonPropertyName("position")]
    public string? Position { get; set; }

    [JsonPropertyName("element_info")]
    public string? ElementInfo { get; set; }

    /// <summary>
    /// Absent flags deserialize as false, so a missing "fragile" reads the same as an explicit
    /// false.
    /// </summary>
    [JsonPropertyName("fragile")]
    public bool Fragile { get; set; }

    [JsonPropertyName("in_modal")]
    public bool InModal { get; set; }

    [JsonPropertyName("step_url")]
    public string? StepUrl { get; set; }

    /// <summary>
    /// Carried as a JSON string, not a nested object; callers must parse it themselves before
    /// reading its fields.
    /// </summary>
    [JsonPropertyName("meta_json")]
    public string? MetaJson { get; set; }

    [JsonPropertyName("app_name")]
    public string? AppName { get; set; }

    [JsonPropertyName("screenshot_url")]
    public string? ScreenshotUrl { get; set; }

    /// <summary>Where the step's marker sits on its screenshot, in percent; absent reads as null.</summary>
    [JsonPropertyName("marker_x")]
    public double? MarkerX { get; set; }

    [JsonPropertyName("marker_y")]
    public double? MarkerY { get; set; }
}

/// <summary>
/// Recorded tour fetch response.
/// Contains the full tour definition with its step list.
/// </summary>
internal sealed record RecordedTourFetchResponse(
    [property: JsonPropertyName("id")]          int    Id,
    [property: JsonPropertyName("name")]        string Name,
    [property: JsonPropertyName("summary")]     string Summary,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("category_id")] int?   CategoryId,
    [property: JsonPropertyName("url")]         string Url,
    [property: JsonPropertyName("steps")]       List<RecordedTourFetchStep> Steps);

/// <summary>
/// Body for the token exchange request.
/// Example: {"code": "uuid", "code_verifier": "base64url_string", "db": "your_db"}.
/// </summary>
internal sealed record TokenExchangeRequest(
    [property: JsonPropertyName("code")]          string Code,
    [property: JsonPropertyName("code_verifier")] string CodeVerifier,
    [property: JsonPropertyName("db")]            string Db);
