using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace MelbeNor.Network;

/// <summary>
/// System.Text.Json source-gen context for the POCOs the Odoo
/// client serializes / deserializes.
///
/// When adding a new POCO class, add a matching [JsonSerializable] entry
/// here so source gen emits the contract metadata.
/// </summary>
// Auth
[JsonSerializable(typeof(TermsAcceptRequest))]
[JsonSerializable(typeof(TermsAcceptResponse))]
[JsonSerializable(typeof(OdooAuthBody))]
[JsonSerializable(typeof(AuthResponse))]

// Activity log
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

// GenAI + config
[JsonSerializable(typeof(ConfigResponse))]
[JsonSerializable(typeof(CaptionRequest))]
[JsonSerializable(typeof(CaptionResponse))]

// Tour management
[JsonSerializable(typeof(RecordedTourCreateRequest))]
[JsonSerializable(typeof(RecordedTourCreateResponse))]
[JsonSerializable(typeof(TourCategoryListResponse))]
[JsonSerializable(typeof(RecordedTourListResponse))]
[JsonSerializable(typeof(RecordedTourFetchResponse))]
[JsonSerializable(typeof(TokenExchangeRequest))]
[JsonSerializable(typeof(TokenExchangeResponse))]

// Tour tags
[JsonSerializable(typeof(TourTagListResponse))]
[JsonSerializable(typeof(TourTagOption))]
[JsonSerializable(typeof(TourTagCreateRequest))]

// Attachments
[JsonSerializable(typeof(OdooAttachmentResponse))]
[JsonSerializable(typeof(AttachImageRequest))]

// Drawings (MelbeNor.Drawings)
[JsonSerializable(typeof(MelbeNor.Drawings.CurrentSetResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingProjectsResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingChangesResponse))]

// Document links.
[JsonSerializable(typeof(DocsLinkRequest))]
[JsonSerializable(typeof(DocsLinkResponse))]

// Update channel query.
[JsonSerializable(typeof(UpdateChannelResponse))]

// Web session.
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionRequest))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionResponse))]
[JsonSerializable(typeof(WhoAmIResponse))]

// Project synchronization.
[JsonSerializable(typeof(SyncFileBeginRequest))]
[JsonSerializable(typeof(SyncFileBeginResponse))]
[JsonSerializable(typeof(SyncFilePutResponse))]
[JsonSerializable(typeof(SyncErrorBody))]

// DCR.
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
