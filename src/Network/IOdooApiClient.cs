using MelbeNor.Dcr;

namespace MelbeNor.Network;

/// <summary>
/// Also implements the file transport and the DCR seam, so one client serves sync uploads and DCR
/// calls.
/// </summary>
internal interface IOdooApiClient : ISyncFileTransport, IDcrApi
{
    /// <summary>
    /// Raised when the server rejects the stored credentials.
    /// </summary>
    event Action? AuthRejected;
    Task<AuthResponse> AuthenticateAsync(CancellationToken ct = default);
    /// <summary>
    /// Exchanges a one-time code and its PKCE verifier for a connection to that server and
    /// database.
    /// </summary>
    Task<ProvisionResult> ExchangeAuthCodeAsync(
        string serverUrl, string db, string code, string codeVerifier,
        CancellationToken ct = default);
    /// <summary>
    /// AiCaptions in the answer decides whether captions are offered. A missing value counts as
    /// off.
    /// </summary>
    Task<ConfigResponse> GetConfigAsync(CancellationToken ct = default);
    /// <summary>
    /// The caption the database has prepared for a screenshot. The model runs on
    /// Odoo, so the image goes there and nothing leaves the database - the key, the
    /// provider and the prompt are its own.
    /// </summary>
    Task<CaptionResponse> GetCaptionAsync(string imageBase64, CancellationToken ct = default);
    Task<ProjectsResponse> GetProjectsAsync(CancellationToken ct = default);
    /// <summary>
    /// projectId and taskId may both be null. Notes default to an empty string.
    /// </summary>
    Task<SessionStartResponse> StartSessionAsync(int? projectId, int? taskId, string notes = "",
                                                  CancellationToken ct = default);
    Task<ActiveSessionResponse> GetActiveSessionAsync(CancellationToken ct = default);
    Task<SessionStopResponse> StopSessionAsync(int? sessionId = null, string? notes = null,
                                               CancellationToken ct = default);
    /// <summary>
    /// The action defaults to "pause". The same call carries other actions by name.
    /// </summary>
    Task<SessionPauseResponse> PauseSessionAsync(int? sessionId = null, string action = "pause",
                                                  CancellationToken ct = default);
    /// <summary>
    /// IPendingDataStore hands activities out in batches of at most 50 by default.
    /// </summary>
    Task<ActivityBulkResponse> UploadActivitiesAsync(List<ActivityEntry> activities,
                                                     CancellationToken ct = default);
    Task<ScreenshotUploadResponse> UploadScreenshotAsync(ScreenshotUploadRequest req,
                                                          CancellationToken ct = default);
    Task<List<TourCategory>> ListTourCategoriesAsync(CancellationToken ct = default);
    Task<RecordedTourCreateResponse> CreateRecordedTourAsync(RecordedTourCreateRequest payload,
                                                              CancellationToken ct = default);
    Task<RecordedTourCreateResponse> UpdateRecordedTourAsync(int tourId,
                                                              RecordedTourCreateRequest payload,
                                                              CancellationToken ct = default);
    /// <summary>
    /// Paged with limit and offset, 50 per page by default.
    /// </summary>
    Task<RecordedTourListResponse> ListRecordedToursAsync(int limit = 50, int offset = 0,
                                                           CancellationToken ct = default);
    /// <summary>
    /// Connection details and validity for one saved tour.
    /// </summary>
    Task<RecordedTourFetchResponse> GetRecordedTourAsync(int tourId,
                                                          CancellationToken ct = default);
    /// <summary>
    /// The tags a new recording can be filed under, in the order Odoo lists them.
    /// </summary>
    Task<List<TourTagOption>> ListTourTagsAsync(CancellationToken ct = default);
    Task<TourTagOption> CreateTourTagAsync(string name, CancellationToken ct = default);
    Task DeleteRecordedTourAsync(int tourId, CancellationToken ct = default);
    Task<OdooAttachmentResponse> AttachImageAsync(string b64Data, string filename,
                                                   string model, int recordId,
                                                   CancellationToken ct = default);
    Task<byte[]> DownloadDataAsync(string endpoint, CancellationToken ct = default);
    /// <summary>A link that opens Odoo logged in, for a SOP's download button.</summary>
    Task<Uri> CreateDocsLinkAsync(string path, CancellationToken ct = default);
    Task<UpdateChannelResponse> GetUpdateChannelAsync(CancellationToken ct = default);
    /// <summary>The user's profile picture as PNG, or null when they have none.</summary>
    Task<byte[]?> GetAvatarAsync(CancellationToken ct = default);
    /// <summary>
    /// Prove to the server that this user agreed to a consent document. The edition
    /// that shows the document calls this once the user accepts.
    /// </summary>
    Task<TermsAcceptResponse> AcceptTermsAsync(int version, string purpose,
                                               string consentMethod, CancellationToken ct = default);
    /// <summary>
    /// The user's drawing projects, most recently viewed first. Optional: a server
    /// without the website module answers 404 and this throws
    /// <see cref="PortalEndpointUnavailableException"/>, which the file browser reads as
    /// "offer nothing" rather than as a failure.
    /// </summary>
    Task<List<MelbeNor.Drawings.DrawingProject>> GetDrawingProjectsAsync(
        CancellationToken ct = default);
    /// <summary>
    /// One drawing set, which sheets are current and the map each one links across. The
    /// answer is kept on this PC per set, so a repeat open works with no connection;
    /// <paramref name="useCache"/> false asks the server again and refreshes it, which the
    /// sync does when the server says something changed.
    /// </summary>
    Task<MelbeNor.Drawings.CurrentSetResponse> GetCurrentSetAsync(
        int projectId, bool useCache = true, CancellationToken ct = default);
    /// <summary>
    /// Which sheets a project's newest set changed since the cursor, and whether one was
    /// added or withdrawn.
    /// </summary>
    Task<MelbeNor.Drawings.DrawingChangesResponse> GetDrawingChangesAsync(
        int projectId, string since, CancellationToken ct = default);
    /// <summary>
    /// A single-use address that opens the operator's own Odoo already signed in. This is
    /// how any page that is not downloaded is reached, so its permissions never have to
    /// be reimplemented over a separate private API.
    /// </summary>
    Task<Uri> CreateWebSessionAsync(string redirect, CancellationToken ct = default);
    /// <summary>
    /// Downloads one sheet from its own address, then checks what arrived. The address
    /// comes from the server and is used exactly as given: it owns its tokens and its
    /// credential, and this only proves the result is a PDF (see
    /// <see cref="MelbeNor.Drawings.SheetFile"/>). On success the file holds a PDF;
    /// on any failure nothing is written to <paramref name="destinationPath"/>.
    /// </summary>
    Task DownloadSheetAsync(MelbeNor.Drawings.DrawingSheet sheet, string destinationPath,
        CancellationToken ct = default);

    /// <summary>
    /// Separate from ISettingsStore.IsConfigured. The caption service needs this one before it
    /// offers drafts.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Resolve the connected identity. Returns null if the request fails or the response is
    /// not OK.
    /// </summary>
    Task<WhoAmIResponse?> GetWhoAmIAsync(CancellationToken ct = default);

    /// <summary>
    /// Generic authenticated proxy to any Odoo endpoint.
    /// </summary>
    Task<OdooProxyResult> ProxyAsync(string endpoint, string method, System.Text.Json.Nodes.JsonNode? body,
                                      CancellationToken ct = default);
}
