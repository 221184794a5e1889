/*
 * Defines the JSON shapes exchanged with the server for daily reports: read-side records for a
 * report and its lines, the sites and categories context, and a wrapping envelope, plus request
 * and response records for creating a report and adding a line. Each property maps to a snake_case
 * key through JsonPropertyName, and many read-side fields pass through custom converters. The
 * line-add request drops a null category or client uuid from the payload. AllLines on the envelope
 * gives one list whichever place the lines arrive in.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using MelbeNor.Drawings;

namespace MelbeNor.Network;

// Un DCR = un jour d'intervention pour un client donné (site).
// On reçoit la liste des DCR déjà saisis pour la date cochée.
internal sealed record DcrDetailDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("state"), JsonConverter(typeof(LooseStringConverter))] string State,
    [property: JsonPropertyName("site_id"), JsonConverter(typeof(OdooMany2OneIdConverter))] int? SiteId,
    [property: JsonPropertyName("detail_date"), JsonConverter(typeof(LooseStringConverter))] string DetailDate,
    [property: JsonPropertyName("lines")] List<DcrLineDto> Lines);

// Une ligne d'un DCR. activity_type est une valeur de selection Odoo
// — on l'envoie telle quelle.
internal sealed record DcrLineDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("title"), JsonConverter(typeof(LooseStringConverter))] string Title,
    [property: JsonPropertyName("description"), JsonConverter(typeof(LooseStringConverter))] string Description,
    [property: JsonPropertyName("activity_type"), JsonConverter(typeof(LooseStringConverter))] string ActivityType,
    [property: JsonPropertyName("category_id"), JsonConverter(typeof(OdooMany2OneIdConverter))] int? CategoryId,
    [property: JsonPropertyName("sequence")] int Sequence,
    [property: JsonPropertyName("client_uuid"), JsonConverter(typeof(LooseStringConverter))] string ClientUuid);

// Création du DCR du client choisi pour une date.
internal sealed record DcrDetailCreateRequest(
    [property: JsonPropertyName("site_id")] int SiteId,
    [property: JsonPropertyName("detail_date")] string DetailDate);

// Ajout d'une activité dans un DCR.
internal sealed record DcrLineAddRequest(
    [property: JsonPropertyName("detail_id")] int DetailId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("activity_type")] string ActivityType,
    [property: JsonPropertyName("category_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CategoryId,
    [property: JsonPropertyName("sequence")] int Sequence,
    [property: JsonPropertyName("client_uuid"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientUuid);

/// <summary>
/// Duplicate is a nullable bool, so a response without that key deserializes to null rather than
/// false.
/// </summary>
internal sealed record DcrLineAddResponse(
    [property: JsonPropertyName("line_id")] int LineId,
    [property: JsonPropertyName("client_uuid"), JsonConverter(typeof(LooseStringConverter))] string ClientUuid,
    [property: JsonPropertyName("duplicate")] bool? Duplicate);

/// <summary>
/// Both lists come straight from the payload and are null, not empty, when their key is missing.
/// </summary>
internal sealed record DcrContextResponse(
    [property: JsonPropertyName("sites")] List<DcrSite> Sites,
    [property: JsonPropertyName("categories")] List<DcrCategory> Categories);
/// <summary>
/// Name is nullable and goes through the loose string converter like the other read-side text
/// fields.
/// </summary>
internal sealed record DcrSite(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? Name);
/// <summary>
/// Name and CompleteName are kept separately, and ParentId is a nullable int so a category can
/// carry no parent.
/// </summary>
internal sealed record DcrCategory(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? Name,
    [property: JsonPropertyName("complete_name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? CompleteName,
    [property: JsonPropertyName("parent_id")] [property: JsonConverter(typeof(OdooMany2OneIdConverter))] int? ParentId);
/// <summary>
/// Every member is optional, so lines may arrive nested in Detail, at the top level, or not at all.
/// </summary>
internal sealed record DcrDetailEnvelope(
    [property: JsonPropertyName("report_id")] [property: JsonConverter(typeof(OdooMany2OneIdConverter))] int? ReportId,
    [property: JsonPropertyName("detail")] DcrDetailDto? Detail,
    [property: JsonPropertyName("lines")] List<DcrLineDto>? Lines)
{
    /// <summary>
    /// JsonIgnore keeps this computed list out of serialization. Detail.Lines wins whenever it is
    /// non-null, even if empty: Detail with Lines [] and a top-level Lines of [a, b] gives []. With
    /// Detail null and Lines [a, b] it gives [a, b]. If both are null, each call returns a new
    /// empty list.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<DcrLineDto> AllLines => Detail?.Lines ?? Lines ?? new List<DcrLineDto>();
}
