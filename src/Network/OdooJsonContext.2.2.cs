using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

// Source-generated System.Text.Json metadata for every payload exchanged with the server. A type
// that is serialized or deserialized through this context must be listed here, or the call fails
// at runtime because no metadata exists for it. List types such as List<ActivityEntry> get their
// own entries, separate from the element type. Types from MelbeNor.Drawings are listed by full
// name, since this file only imports MelbeNor.Network.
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
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionRequest))]
[JsonSerializable(typeof(MelbeNor.Drawings.WebSessionResponse))]
internal partial class OdooJsonContext : JsonSerializerContext;
