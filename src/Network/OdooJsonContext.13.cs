using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeNor.Drawings;

namespace MelbeNor.Network;

/// <summary>
/// Source-generated JSON context for AOT-compatible serialization.
/// </summary>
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
// Recorded Tours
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
// Drawing Review
[JsonSerializable(typeof(MelbeNor.Drawings.CurrentSetResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingProjectsResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingChangesResponse))]
// Docs Portal
[JsonSerializable(typeof(DocsLinkRequest))]
[JsonSerializable(typeof(DocsLinkResponse))]
[JsonSerializable(typeof(UpdateChannelResponse))]
// Web session
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionRequest))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionResponse))]
// File sync
[JsonSerializable(typeof(WhoAmIResponse))]
[JsonSerializable(typeof(SyncFileBeginRequest))]
[JsonSerializable(typeof(SyncFileBeginResponse))]
[JsonSerializable(typeof(SyncFilePutResponse))]
[JsonSerializable(typeof(SyncErrorBody))]
// Dcr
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
