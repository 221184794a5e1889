/*
 * Registers every Odoo request and response type with the System.Text.Json source generator so
 * they can be serialized and deserialized through OdooJsonContext, and declares the DCR records
 * bound by that context. Types reachable from a listed type, such as DcrSite inside
 * DcrContextResponse, get their metadata generated along with it. DcrDetailEnvelope accepts its
 * lines either nested under the detail object or at the top level, and merges the two shapes
 * through AllLines.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

// Each JsonSerializable attribute makes the generator emit metadata for that type into the other
// half of this partial class. A type that is neither listed here nor reachable from a listed type
// gets no metadata from this context.
[JsonSerializable(typeof(TermsAcceptRequest))]
[JsonSerializable(typeof(TermsAcceptResponse))]
[JsonSerializable(typeof(OdooAuthBody))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(List<ActivityEntry>))]
[JsonSerializable(typeof(List<ScreenshotUploadRequest>))]
[JsonSerializable(typeof(ProjectsResponse))]
[JsonSerializable(typeof(SessionStartRequest))]
[JsonSerializable(typeof(SessionStartResponse))]
[JsonSerializable(typeof(ActiveSessionResponse))]
[JsonSerializable(typeof(SessionStopRequest))]
[JsonSerializable(typeof(SessionStopResponse))]
[JsonSerializable(typeof(SessionPauseRequest))]
[JsonSerializable(typeof(SessionPauseResponse))]
[JsonSerializable(typeof(ActivityBulkRequest))]
[JsonSerializable(typeof(ActivityBulkResponse))]
[JsonSerializable(typeof(ScreenshotUploadRequest))]
[JsonSerializable(typeof(ScreenshotUploadResponse))]
[JsonSerializable(typeof(ConfigResponse))]
// Caption
[JsonSerializable(typeof(CaptionRequest))]
[JsonSerializable(typeof(CaptionResponse))]
// Recorded tours
[JsonSerializable(typeof(RecordedTourCreateRequest))]
[JsonSerializable(typeof(RecordedTourCreateResponse))]
[JsonSerializable(typeof(TourCategoryListResponse))]
[JsonSerializable(typeof(RecordedTourListResponse))]
[JsonSerializable(typeof(RecordedTourFetchResponse))]
// Token exchange
[JsonSerializable(typeof(TokenExchangeRequest))]
[JsonSerializable(typeof(TokenExchangeResponse))]
// Tour tags
[JsonSerializable(typeof(TourTagListResponse))]
[JsonSerializable(typeof(TourTagOption))]
[JsonSerializable(typeof(TourTagCreateRequest))]
// Attachments
[JsonSerializable(typeof(OdooAttachmentResponse))]
[JsonSerializable(typeof(AttachImageRequest))]
// Drawings
[JsonSerializable(typeof(MelbeNor.Drawings.CurrentSetResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingProjectsResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingChangesResponse))]
[JsonSerializable(typeof(DocsLinkRequest))]
[JsonSerializable(typeof(DocsLinkResponse))]
[JsonSerializable(typeof(UpdateChannelResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionRequest))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionResponse))]
// Whoami
[JsonSerializable(typeof(WhoAmIResponse))]
// Sync file endpoints
[JsonSerializable(typeof(SyncFileBeginRequest))]
[JsonSerializable(typeof(SyncFileBeginResponse))]
[JsonSerializable(typeof(SyncFilePutResponse))]
[JsonSerializable(typeof(SyncErrorBody))]
[JsonSerializable(typeof(DcrContextResponse))]
[JsonSerializable(typeof(DcrDetailEnvelope))]
// DCR detail + per-row + submit endpoints.
[JsonSerializable(typeof(DcrDetailCreateRequest))]
[JsonSerializable(typeof(DcrLineAddRequest))]
[JsonSerializable(typeof(DcrLineAddResponse))]
[JsonSerializable(typeof(DcrLineUpdateRequest))]
[JsonSerializable(typeof(DcrLineUpdateResponse))]
[JsonSerializable(typeof(DcrPhotoUploadRequest))]
[JsonSerializable(typeof(DcrPhotoUploadResponse))]
[JsonSerializable(typeof(DcrSubmitRequest))]
[JsonSerializable(typeof(DcrSubmitResponse))]
internal partial class OdooJsonContext : JsonSerializerContext
{
}

// Record definitions for the DCR dropdown and detail responses, bound by the
// source-generated JSON context above.
internal sealed record DcrContextResponse(
    [property: JsonPropertyName("sites")] List<DcrSite> Sites,
    [property: JsonPropertyName("categories")] List<DcrCategory> Categories);
/// <summary>
/// Id is a non-nullable int, while Name is nullable and read through LooseStringConverter rather
/// than the default string handling.
/// </summary>
internal sealed record DcrSite(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? Name);
/// <summary>
/// ParentId is nullable and read through OdooMany2OneIdConverter. When the parent_id property is
/// absent, the record gets null for it.
/// </summary>
internal sealed record DcrCategory(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? Name,
    [property: JsonPropertyName("complete_name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? CompleteName,
    [property: JsonPropertyName("parent_id")] [property: JsonConverter(typeof(OdooMany2OneIdConverter))] int? ParentId);
/// <summary>
/// Both Detail and Lines are nullable, so one envelope type covers responses that nest the lines
/// inside detail and responses that put them beside it.
/// </summary>
internal sealed record DcrDetailEnvelope(
    [property: JsonPropertyName("report_id")] [property: JsonConverter(typeof(OdooMany2OneIdConverter))] int? ReportId,
    [property: JsonPropertyName("detail")] DcrDetailDto? Detail,
    [property: JsonPropertyName("lines")] List<DcrLineDto>? Lines)
{
    /// <summary>
    /// The property prefers Detail.Lines, then the top-level Lines, then a new empty list, so
    /// callers never receive null. For example, with Detail null and three top-level lines it
    /// returns those three. A non-null but empty Detail.Lines still wins over the top-level list.
    /// JsonIgnore keeps this computed property out of serialized output.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<DcrLineDto> AllLines => Detail?.Lines ?? Lines ?? new List<DcrLineDto>();
}
