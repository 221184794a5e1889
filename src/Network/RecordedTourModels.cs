using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>A SOP category; ParentId is null at the top of the tree.</summary>
internal sealed record TourCategory(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parent_id")] [property: JsonConverter(typeof(OdooMany2OneIdConverter))] int? ParentId);

/// <summary>Body of the create and update calls for a recorded tour.</summary>
internal sealed record RecordedTourCreateRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("category_id")] int? CategoryId,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("steps")] List<RecordedTourStep> Steps);

/// <summary>One step of a tour as it is sent; a shot's image travels on its first step only.</summary>
internal sealed class RecordedTourStep
{
    [JsonPropertyName("step_id")] public int? StepId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("display_type")] public string DisplayType { get; set; } = "";
    [JsonPropertyName("content")] public string Content { get; set; } = "";
    [JsonPropertyName("trigger")] public string Trigger { get; set; } = "";
    [JsonPropertyName("run")] public string Run { get; set; } = "";
    [JsonPropertyName("position")] public string Position { get; set; } = "";
    [JsonPropertyName("element_info")] public string ElementInfo { get; set; } = "";
    [JsonPropertyName("fragile")] public bool Fragile { get; set; }
    [JsonPropertyName("in_modal")] public bool InModal { get; set; }
    [JsonPropertyName("step_url")] public string StepUrl { get; set; } = "";
    [JsonPropertyName("meta_json")] public string MetaJson { get; set; } = "";
    [JsonPropertyName("app_name")] public string AppName { get; set; } = "";
    [JsonPropertyName("screenshot_group")] public string? ScreenshotGroup { get; set; }
    [JsonPropertyName("marker_x")] public double MarkerX { get; set; }
    [JsonPropertyName("marker_y")] public double MarkerY { get; set; }
    [JsonPropertyName("screenshot_b64")] public string? ScreenshotB64 { get; set; }
    [JsonPropertyName("report_image_b64")] public string? ReportImageB64 { get; set; }
    [JsonPropertyName("screenshot_attachment_id")] public int? ScreenshotAttachmentId { get; set; }
    /// <summary>The staged file the server already holds, sent instead of the base64 body.</summary>
    [JsonPropertyName("screenshot_sha256")] public string? ScreenshotSha256 { get; set; }
    [JsonPropertyName("report_image_sha256")] public string? ReportImageSha256 { get; set; }
}

/// <summary>The server's answer to a create or update; Active is false while the tour awaits review.</summary>
internal sealed record RecordedTourCreateResponse(
    [property: JsonPropertyName("tour_id")] int TourId,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("message")] string? Message = null);

/// <summary>A screenshot sent for an AI caption, as base64 JPEG.</summary>
internal sealed record CaptionRequest([property: JsonPropertyName("image")] string ImageBase64);

internal sealed record CaptionResponse([property: JsonPropertyName("caption")] string? Caption);
