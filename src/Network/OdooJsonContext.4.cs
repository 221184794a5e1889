using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeNor.Core;
using MelbeNor.Drawings;
using Polly;
using Polly.Retry;
using Serilog;
using SerilogLog = Serilog.Log;
using SerilogLogger = Serilog.ILogger;

namespace MelbeNor.Network;

/// <summary>
/// JSON source-generation context for the request and response bodies
/// exchanged with the server.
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
[JsonSerializable(typeof(MelbeNor.Drawings.CurrentSetResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingProjectsResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.DrawingChangesResponse))]
[JsonSerializable(typeof(DocsLinkRequest))]
[JsonSerializable(typeof(DocsLinkResponse))]
[JsonSerializable(typeof(UpdateChannelResponse))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionRequest))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionResponse))]
[JsonSerializable(typeof(WhoAmIResponse))]
// --- Direct-Sync helper ---
[JsonSerializable(typeof(SyncFileBeginRequest))]
[JsonSerializable(typeof(SyncFileBeginResponse))]
[JsonSerializable(typeof(SyncFilePutResponse))]
[JsonSerializable(typeof(SyncErrorBody))]
// --- Direct-Change-Request desktop sprint ---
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
