/*
 * Registers types with the System.Text.Json source generator, which writes serialization metadata
 * for them at compile time so that they can be read and written without runtime reflection. The
 * class is left empty because the generator supplies the rest of this partial class. Callers hand
 * the generated type info, such as OdooJsonContext.Default.TermsAcceptRequest, to JsonSerializer
 * instead of relying on reflection.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network
{
    // Only types passed to JsonSerializer as the top-level value need an entry, because the types
    // of their members are discovered from these. A type with no entry here has no generated
    // metadata, so serializing or deserializing it through this context fails at runtime. For that
    // reason a collection used at the top level is listed as its own type:
    // List<ScreenshotUploadRequest> is registered alongside ScreenshotUploadRequest.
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
    [JsonSerializable(typeof(CaptionRequest))]
    [JsonSerializable(typeof(CaptionResponse))]
    [JsonSerializable(typeof(RecordedTourCreateRequest))]
    [JsonSerializable(typeof(RecordedTourCreateResponse))]
    [JsonSerializable(typeof(TourCategoryListResponse))]
    [JsonSerializable(typeof(RecordedTourListResponse))]
    [JsonSerializable(typeof(RecordedTourFetchResponse))]
    [JsonSerializable(typeof(TokenExchangeRequest))]
    [JsonSerializable(typeof(TokenExchangeResponse))]
    [JsonSerializable(typeof(TourTagListResponse))]
    [JsonSerializable(typeof(TourTagOption))]
    [JsonSerializable(typeof(TourTagCreateRequest))]
    [JsonSerializable(typeof(OdooAttachmentResponse))]
    [JsonSerializable(typeof(AttachImageRequest))]
    [JsonSerializable(typeof(Drawings.CurrentSetResponse))]
    [JsonSerializable(typeof(Drawings.DrawingProjectsResponse))]
    [JsonSerializable(typeof(Drawings.DrawingChangesResponse))]
    [JsonSerializable(typeof(DocsLinkRequest))]
    [JsonSerializable(typeof(DocsLinkResponse))]
    [JsonSerializable(typeof(UpdateChannelResponse))]
    [JsonSerializable(typeof(Drawings.WebSessionRequest))]
    [JsonSerializable(typeof(Drawings.WebSessionResponse))]
    [JsonSerializable(typeof(WhoAmIResponse))]
    [JsonSerializable(typeof(SyncFileBeginRequest))]
    [JsonSerializable(typeof(SyncFileBeginResponse))]
    [JsonSerializable(typeof(SyncFilePutResponse))]
    [JsonSerializable(typeof(SyncErrorBody))]
    [JsonSerializable(typeof(DcrContextResponse))]
    [JsonSerializable(typeof(DcrDetailEnvelope))]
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
}
