/*
 * Records for the drawing service's JSON, mapping snake_case keys to properties; optional fields
 * default to null when absent.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

internal sealed record CurrentSetResponse(
    [property: JsonPropertyName("project_id")] int ProjectId,
    [property: JsonPropertyName("generated_at")] string? GeneratedAt,
    [property: JsonPropertyName("sheets")] List<DrawingSheet> Sheets,
    [property: JsonPropertyName("total")] int? Total = null);

/// <summary>
/// DcCode and UpdatedAt are read through LooseStringConverter rather than the default string
/// handling.
/// </summary>
internal sealed record DrawingProject(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("dc_code"), JsonConverter(typeof(LooseStringConverter))] string? DcCode = null,
    [property: JsonPropertyName("sheet_count")] int? SheetCount = null,
    [property: JsonPropertyName("updated_at"), JsonConverter(typeof(LooseStringConverter))] string? UpdatedAt = null);
