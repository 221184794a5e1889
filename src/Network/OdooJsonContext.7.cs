/*
 * Declares a System.Text.Json source-generated serializer context that holds the JSON metadata for
 * the network request and response types. The generator reads the JsonSerializable attributes on
 * the empty partial class and fills in its other half at compile time, so serialization through
 * this context needs no runtime reflection. A type must be listed here, or be reachable from a
 * listed type, before serializer calls that go through this context can handle it. Without that,
 * those calls fail for lack of metadata rather than falling back to reflection. The
 * System.Collections.Generic import is needed only for the two List<T> entries.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

// Each attribute adds a root type to the context, and the generator also covers types reached
// through their members. A List<T> root is a separate entry from T: ScreenshotUploadRequest is
// listed both alone and as List<ScreenshotUploadRequest>, so both the single object and the
// top-level array shape can be used. Types from MelbeNor.Drawings are given by full name.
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
