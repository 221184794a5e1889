using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace MelbeNor.Network
{
    public class TermsAcceptRequest
    {
        [JsonPropertyName("user_id")] public int UserId { get; set; }
        /// <summary>
        /// No initializer, so an unset device id goes out as null.
        /// </summary>
        [JsonPropertyName("device_id")] public string DeviceId { get; set; }
    }

    public class TermsAcceptResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("user_id")] public int UserId { get; set; }
        /// <summary>
        /// Kept as the raw string from the server; no date parsing happens during deserialization.
        /// </summary>
        [JsonPropertyName("accepted_at")] public string? AcceptedAt { get; set; }
    }

    public class OdooAuthBody
    {
        [JsonPropertyName("db")] public string? Db { get; set; }
        /// <summary>
        /// Non-nullable by annotation but has no initializer, so it stays null and serializes as
        /// null if never assigned.
        /// </summary>
        [JsonPropertyName("login")] public string Login { get; set; }
        [JsonPropertyName("password")] public string Password { get; set; }
        [JsonPropertyName("device_id")] public string DeviceId { get; set; }
        [JsonPropertyName("device_name")] public string DeviceName { get; set; }
        /// <summary>
        /// 'auto' (default), 'system' (system setting only), 'user96' (Dark Orange Blue only).
        /// Lets the login screen pick the right tour-auth branch so a user
        /// stuck in user_ui_theme_id=0 can still authenticate.
        /// </summary>
        [JsonPropertyName("login_theme_mode")] public string? LoginThemeMode { get; set; }
    }

    public class AuthResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Only meaningful when Ok is true; Reason carries the cause otherwise.
        /// </summary>
        [JsonPropertyName("session_token")] public string? SessionToken { get; set; }
        [JsonPropertyName("user_id")] public int UserId { get; set; }
        /// <summary>
        /// Nullable because a user can sign in without an employee record; 0 would otherwise be
        /// ambiguous.
        /// </summary>
        [JsonPropertyName("employee_id")] public int? EmployeeId { get; set; }
        /// <summary>
        /// Non-nullable by annotation, yet a failed sign-in without this key leaves it null.
        /// </summary>
        [JsonPropertyName("full_name")] public string FullName { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }

        /// <summary>
        /// web.base.url returned by /auth on success. Used by SessionGate
        /// as an authoritative fallback for resolving the desktop's Odoo URL
        /// when other sources (URL-scheme args, AppData cache, recordings,
        /// HKLM registry) all come up empty.
        /// </summary>
        [JsonPropertyName("web_base_url")] public string? WebBaseUrl { get; set; }
    }

    // Payload type for the desktop→Odoo activity-report POST.
    public record ActivityEntry(
        string AppName, string WindowTitle, string? ProcessName,
        string? Url, int? TabIndex, double? ActiveSeconds,
        double WallSeconds, string StartedAt, string? EndedAt);

    /// <summary>
    /// Also positional without attribute names, so its keys follow the property names and context
    /// options.
    /// </summary>
    public record ScreenshotUploadRequest(
        string SessionLocalId, string OccurredAt,
        string CapturedFor, string ImageB64);

    public class ProjectsResponse
    {
        /// <summary>
        /// Missing key gives an empty list rather than null.
        /// </summary>
        [JsonPropertyName("projects")]
        public List<ProjectDto> Projects { get; set; } = new();
    }

    // ─── Session 0.3: session lifecycle ───

    public class SessionStartRequest
    {
        [JsonPropertyName("project_id")] public int ProjectId { get; set; }
        /// <summary>
        /// Unset optional ids serialize as an explicit null rather than being omitted, under the
        /// default ignore condition.
        /// </summary>
        [JsonPropertyName("task_id")] public int? TaskId { get; set; }
        /// <summary>
        /// Sent as "capture" whenever the caller leaves it unset, so every start request carries a
        /// source.
        /// </summary>
        [JsonPropertyName("source")] public string Source { get; set; } = "capture";
        /// <summary>
        /// Defaults to "session"; the response carries its own CaptureMode, which is what the
        /// server actually applied.
        /// </summary>
        [JsonPropertyName("capture_mode")] public string CaptureMode { get; set; } = "session";
        [JsonPropertyName("sprint_id")] public int? SprintId { get; set; }
        [JsonPropertyName("sprint_task_id")] public int? SprintTaskId { get; set; }
        [JsonPropertyName("data_model_id")] public int? DataModelId { get; set; }
    }

    public class SessionStartResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("session_id")] public int SessionId { get; set; }
        [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
        /// <summary>
        /// Keeps "session" when the key is missing, but an explicit JSON null sets it to null
        /// despite the non-nullable type.
        /// </summary>
        [JsonPropertyName("capture_mode")] public string CaptureMode { get; set; } = "session";
        [JsonPropertyName("scope_kind")] public string? ScopeKind { get; set; }
        [JsonPropertyName("sprint_id")] public int? SprintId { get; set; }
        [JsonPropertyName("project_id")] public int? ProjectId { get; set; }
        [JsonPropertyName("data_model_id")] public int? DataModelId { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        /// <summary>
        /// Starts empty so a missing key gives an empty list; an explicit null in the JSON still
        /// replaces it with null.
        /// </summary>
        [JsonPropertyName("session_laps")] public System.Collections.Generic.List<SessionLapItem> SessionLaps { get; set; } = new();
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    public class ActiveSessionResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        // open_session_id = the STABLE seam (human ref SES-0277). The numeric
        // session_id is AMBIGUOUS — it escaped into duplicate screenshot
        // rows. Coerce ref/int to a canonical int so every consumer is uniform.
        [JsonPropertyName("open_session_id")]
        [JsonConverter(typeof(MelbeNor.Network.OdooIdJsonConverter))]
        public int? OpenSessionId { get; set; }
        [JsonPropertyName("capture_mode")] public string? CaptureMode { get; set; }
        [JsonPropertyName("scope_kind")] public string? ScopeKind { get; set; }
        [JsonPropertyName("sprint_id")] public int? SprintId { get; set; }
        [JsonPropertyName("project_id")] public int? ProjectId { get; set; }
        [JsonPropertyName("sprint_start")] public string? SprintStart { get; set; }
        [JsonPropertyName("sprint_end")] public string? SprintEnd { get; set; }
        [JsonPropertyName("data_model_id")] public int? DataModelId { get; set; }
        [JsonPropertyName("data_model_code")] public string? DataModelCode { get; set; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
        [JsonPropertyName("lap_date")] public string? LapDate { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        /// <summary>
        /// Given when Ok == false. 'closed' = terminal server-side
        /// (already_closed / not_found / forbidden): stop resuming, the user
        /// starts a new session. Anything else = transient + retryable.
        /// </summary>
        [JsonPropertyName("error_code")] public string? ErrorCode { get; set; }
        /// <summary>
        /// Nullable so an absent key is distinguishable from an explicit false.
        /// </summary>
        [JsonPropertyName("granted")] public bool? Granted { get; set; }
        [JsonPropertyName("external_reference")] public string? ExternalReference { get; set; }
        [JsonPropertyName("project_name")] public string? ProjectName { get; set; }
        /// <summary>Project progress bar: work marketed so far / contractual scope.</summary>
        [JsonPropertyName("amount_invoiced")] public double AmountInvoiced { get; set; }
        /// <summary>
        /// Also 0 when absent, so any ratio built from AmountInvoiced over this value must allow
        /// for a zero divisor.
        /// </summary>
        [JsonPropertyName("contractual_amount")] public double ContractualAmount { get; set; }
        /// <summary>Objectif sheet attached to the session's task (null when none).</summary>
        [JsonPropertyName("objectif_url")] public string? ObjectifUrl { get; set; }
        /// <summary>Server-side authority view (enriched reattach payload).
        /// Null on legacy payloads.</summary>
        [JsonPropertyName("scope")] public SessionScopeDto? Scope { get; set; }
    }

    public class SessionStopRequest
    {
        /// <summary>
        /// Left unset, a stop request asks for the "validated" status.
        /// </summary>
        [JsonPropertyName("final_status")] public string FinalStatus { get; set; } = "validated";
    }

    public class SessionStopResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Declared as a string, unlike the int session ids elsewhere; with default options a bare
        /// JSON number here fails deserialization unless number handling allows reading numbers
        /// from strings.
        /// </summary>
        [JsonPropertyName("session_id")] public string? SessionId { get; set; }
        [JsonPropertyName("final_status")] public string? FinalStatus { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    public class SessionPauseRequest
    {
        /// <summary>
        /// True and false both go on the wire; there is no absent state for this flag.
        /// </summary>
        [JsonPropertyName("active")] public bool Active { get; set; }
    }

    public class SessionPauseResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
    }

    // ─── Session 0.3: activity + screenshots ───

    public class ActivityBulkRequest
    {
        /// <summary>
        /// Serialized under the key "activity", not "entries"; the property name and the wire name
        /// differ on purpose of the attribute.
        /// </summary>
        [JsonPropertyName("activity")] public System.Collections.Generic.List<ActivityEntry> Entries { get; set; } = new();
    }

    public class ActivityBulkResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("inserted")] public int Inserted { get; set; }
    }

    public class ScreenshotUploadResponse
    {
        /// <summary>
        /// Ok only reports the request outcome; Duplicate and TerminatedSessionId decide what the
        /// client does next.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("attachment_id")] public int? AttachmentId { get; set; }
        /// <summary>Reused/replay-coalesced: the attachment already exists,
        /// no new activity row was created, terminatedSessionId is absent.</summary>
        [JsonPropertyName("duplicate")] public bool Duplicate { get; set; }
        /// <summary>Set only on the duplicate-for-closed-session path: the
        /// still-open session the client should seamlessly retarget to.</summary>
        [JsonPropertyName("terminatedSessionId")] public int? TerminatedSessionId { get; set; }
    }

    public class ConfigResponse
    {
        /// <summary>
        /// Null when the server sends no "desktop_api" object.
        /// </summary>
        [JsonPropertyName("desktop_api")]
        public DesktopApiInfo? DesktopApi { get; set; }
    }

    public class DesktopApiInfo
    {
        /// <summary>
        /// Empty-string defaults mean a missing key yields "" rather than null, so version and URL
        /// checks see an empty value instead of throwing.
        /// </summary>
        [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
        [JsonPropertyName("min_supported_version")] public string MinSupportedVersion { get; set; } = "";
        [JsonPropertyName("installer_url")] public string InstallerUrl { get; set; } = "";
        [JsonPropertyName("auth_url")] public string AuthUrl { get; set; } = "";
    }

    // ─── Recorded tours ───

    public class RecordedTourCreateRequest
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("tour_code")]
        public string? TourCode { get; set; }

        /// <summary>
        /// Holds JSON text as a string, so it is sent escaped inside the outer object and the
        /// server receives a string, not a nested array.
        /// </summary>
        [JsonPropertyName("steps_json")]
        public string StepsJson { get; set; }

        /// <summary>
        /// Set when the recording derives from an existing tour; null otherwise.
        /// </summary>
        [JsonPropertyName("source_tour_id")]
        public int? SourceTourId { get; set; }

        /// <summary>
        /// Null leaves the tour without a category in the request.
        /// </summary>
        [JsonPropertyName("category_id")]
        public int? CategoryId { get; set; }

        /// <summary>
        /// Null serializes as "tag_ids": null, which is distinct on the wire from an empty array.
        /// </summary>
        [JsonPropertyName("tag_ids")]
        public int[]? TagIds { get; set; }
    }

    /// <summary>
    /// TourId is nullable because a failed create returns no id; check Ok before reading it.
    /// </summary>
    public class RecordedTourCreateResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("tour_id")]
        public int? TourId { get; set; }

        [JsonPropertyName("tour_code")]
        public string? TourCode { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class TourCategoryListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("categories")]
        public List<TourCategoryOption> Categories { get; set; } = new();

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class RecordedTourListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("tours")]
        public List<RecordedTourOption> Tours { get; set; } = new();

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class RecordedTourFetchResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("tour_id")]
        public int? TourId { get; set; }

        [JsonPropertyName("tour_code")]
        public string? TourCode { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Comes back as a string of JSON; callers parse it themselves, and null means the key was
        /// absent or null.
        /// </summary>
        [JsonPropertyName("steps_json")]
        public string? StepsJson { get; set; }

        /// <summary>
        /// Returned with the steps; it is passed through as the server sends it.
        /// </summary>
        [JsonPropertyName("checksum")]
        public string? Checksum { get; set; }

        [JsonPropertyName("category_id")]
        public int? CategoryId { get; set; }

        [JsonPropertyName("tag_ids")]
        public int[]? TagIds { get; set; }

        /// <summary>
        /// Raw tour id and JSON are separate from the recorded steps and are null when the server
        /// has no raw tour.
        /// </summary>
        [JsonPropertyName("raw_tour_id")]
        public int? RawTourId { get; set; }

        [JsonPropertyName("raw_tour_json")]
        public string? RawTourJson { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class TokenExchangeRequest
    {
        /// <summary>
        /// Empty-string defaults keep the request body free of nulls when a field is not set.
        /// </summary>
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";

        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = "";
    }

    public class TokenExchangeResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("full_name")]
        public string? FullName { get; set; }

        /// <summary>
        /// Nullable so a failed exchange can leave it absent rather than reading 0.
        /// </summary>
        [JsonPropertyName("user_id")]
        public int? UserId { get; set; }

        [JsonPropertyName("employee_id")]
        public int? EmployeeId { get; set; }

        [JsonPropertyName("user_role")]
        public string? UserRole { get; set; }

        [JsonPropertyName("session_token")]
        public string? SessionToken { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    // ─── Tour tags ───

    public class TourTagListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("tags")]
        public List<TourTagOption> Tags { get; set; } = new();
    }

    public class TourTagOption
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// Read as a plain int, so a missing color becomes 0.
        /// </summary>
        [JsonPropertyName("color")]
        public int Color { get; set; }
    }

    public class TourTagCreateRequest
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// Nullable here unlike TourTagOption.Color: null sends "color": null and leaves the choice
        /// to the server.
        /// </summary>
        [JsonPropertyName("color")]
        public int? Color { get; set; }
    }

    // ─── Image-paste & proof-of-work ───────────────────────────

    public class OdooAttachmentResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("attachment_id")]
        public int? AttachmentId { get; set; }

        [JsonPropertyName("file_name")]
        public string? FileName { get; set; }

        [JsonPropertyName("mimetype")]
        public string? Mimetype { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        /// <summary>
        /// Width, height and size are null when the server does not report them, for example for
        /// non-image kinds.
        /// </summary>
        [JsonPropertyName("width")]
        public int? Width { get; set; }

        [JsonPropertyName("height")]
        public int? Height { get; set; }

        [JsonPropertyName("file_size")]
        public int? FileSize { get; set; }
    }

    public class AttachImageRequest
    {
        /// <summary>
        /// Both fields default to "" so an unset request still serializes with string values.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "";

        /// <summary>
        /// Expected to hold a full data URI, prefix included, not bare base64.
        /// </summary>
        [JsonPropertyName("data_uri")]
        public string DataUri { get; set; } = "";
    }

    // ─── Lot 4: Prod-request link ──────────────────────────────

    public class DocsLinkRequest
    {
        [JsonPropertyName("entity_type")]
        public string EntityType { get; set; } = "";
        [JsonPropertyName("entity_id")]
        public int EntityId { get; set; }
        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    public class DocsLinkResponse
    {
        /// <summary>
        /// The response carries both "ok" and "success"; each is read independently and either may
        /// be false while the other is true.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("success")] public bool Success { get; set; }
        /// <summary>
        /// Non-nullable, so a missing request id reads as 0.
        /// </summary>
        [JsonPropertyName("request_id")] public int RequestId { get; set; }
        [JsonPropertyName("request_name")] public string? RequestName { get; set; }
        [JsonPropertyName("app_url")] public string? AppUrl { get; set; }
    }

    // ─── P4.3: Set session web viewer ──────────────────────────

    public class WebSessionRequest
    {
        /// <summary>
        /// Required set id; FileId null means no specific file is selected.
        /// </summary>
        [JsonPropertyName("set_id")] public int SetId { get; set; }
        [JsonPropertyName("file_id")] public int? FileId { get; set; }
    }

    public class WebSessionResponse
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        /// <summary>
        /// Returned alongside the URL; Available false means the viewer cannot be opened even when
        /// Success is true.
        /// </summary>
        [JsonPropertyName("auth_token")] public string? AuthToken { get; set; }
        [JsonPropertyName("set_id")] public int SetId { get; set; }
        [JsonPropertyName("username")] public string? Username { get; set; }
        [JsonPropertyName("available")] public bool Available { get; set; }
        /// <summary>
        /// Null when no file is current in the set.
        /// </summary>
        [JsonPropertyName("current_file_id")] public int? CurrentFileId { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    // Source-generated JSON context for the Odoo API models.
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
    internal partial class OdooJsonContext : JsonSerializerContext
    {
    }
}
