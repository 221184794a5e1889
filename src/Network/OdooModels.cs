/*
 * Plain data types that System.Text.Json turns into and out of the JSON bodies exchanged with the
 * Odoo server, for activity reports, screenshot uploads, desktop configuration, recorded tours,
 * tour tags and pasted-image attachments. Each JsonPropertyName attribute fixes the wire key, so
 * renaming a C# property leaves the JSON unchanged, while editing an attribute string changes what
 * the server sees. The types hold no logic and share no state.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace MelbeNor.Network
{
    // Payload type for the desktop→Odoo activity-report POST.
    internal record ActivityEntry(
        string AppName, string WindowTitle, string? ProcessName,
        string? Url, int? TabIndex, double? ActiveSeconds,
        double WallSeconds, string StartedAt, string? EndedAt);

    /// <summary>
    /// Times and the image are all plain strings here, so any formatting or encoding has to be done
    /// by whoever builds this record.
    /// </summary>
    internal record ScreenshotUploadRequest(
        string SessionLocalId, string OccurredAt,
        string CapturedFor, string ImageB64);

    // ─── Activity + screenshots ───

    internal class ActivityBulkRequest
    {
        /// <summary>
        /// Starting with an empty list means a request with no entries is written as an empty
        /// "activity" array, not null.
        /// </summary>
        [JsonPropertyName("activity")] public System.Collections.Generic.List<ActivityEntry> Entries { get; set; } = new();
    }

    internal class ActivityBulkResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// A reply without "inserted" leaves this at 0, which looks the same as a reply reporting
        /// zero inserted rows.
        /// </summary>
        [JsonPropertyName("inserted")] public int Inserted { get; set; }
    }

    internal class ScreenshotUploadResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Being nullable, this stays null when the reply has no "attachment_id", so it is not
        /// confused with a real id of 0.
        /// </summary>
        [JsonPropertyName("attachment_id")] public int? AttachmentId { get; set; }
        /// <summary>Reused/replay-coalesced: the attachment already exists,
        /// no new activity row was created, terminatedSessionId is absent.</summary>
        [JsonPropertyName("duplicate")] public bool Duplicate { get; set; }
        /// <summary>Set only on the duplicate-for-closed-session path: the
        /// still-open session the client should seamlessly retarget to.</summary>
        [JsonPropertyName("terminatedSessionId")] public int? TerminatedSessionId { get; set; }
    }

    internal class ConfigResponse
    {
        /// <summary>
        /// Null whenever the reply lacks "desktop_api", so callers must check it before reading the
        /// version fields.
        /// </summary>
        [JsonPropertyName("desktop_api")]
        public DesktopApiInfo? DesktopApi { get; set; }

        /// <summary>Whether the database offers AI captions; null when the server leaves it out.</summary>
        [JsonPropertyName("ai_captions")]
        public bool? AiCaptions { get; set; }
    }

    internal class DesktopApiInfo
    {
        /// <summary>
        /// Each of these four strings starts as "", so a key missing from the reply reads as an
        /// empty string, never null.
        /// </summary>
        [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
        [JsonPropertyName("min_supported_version")] public string MinSupportedVersion { get; set; } = "";
        [JsonPropertyName("installer_url")] public string InstallerUrl { get; set; } = "";
        [JsonPropertyName("auth_url")] public string AuthUrl { get; set; } = "";
    }

    // ─── Recorded tours ───

    internal class TourCategoryListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("categories")]
        public List<TourCategory> Categories { get; set; } = new();

        /// <summary>
        /// Nullable so that a reply without a message is not given a text it never sent.
        /// </summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    // ─── Tour tags ───

    internal class TourTagListResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("tags")]
        public List<TourTagOption> Tags { get; set; } = new();
    }

    internal class TourTagOption
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// A tag listed without "color" reads as 0 here, because this int is not nullable.
        /// </summary>
        [JsonPropertyName("color")]
        public int Color { get; set; }
    }

    internal class TourTagCreateRequest
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        /// <summary>
        /// Unlike the listing, this can be left null when creating a tag with no chosen color.
        /// </summary>
        [JsonPropertyName("color")]
        public int? Color { get; set; }
    }

    // ─── Image-paste & proof-of-work ───────────────────────────

    internal class OdooAttachmentResponse
    {
        /// <summary>
        /// Every field after Ok is nullable, so a reply carrying only "ok" leaves each of them null
        /// rather than 0 or "".
        /// </summary>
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

        [JsonPropertyName("width")]
        public int? Width { get; set; }

        [JsonPropertyName("height")]
        public int? Height { get; set; }

        [JsonPropertyName("file_size")]
        public int? FileSize { get; set; }
    }

}
