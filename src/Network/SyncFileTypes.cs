using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>Why a SOP file has not been synced yet.</summary>
internal enum SopFileSyncReason
{
    Waiting,
    Failed,
    Unavailable,
}

/// <summary>What an uploaded file is for. Values match the server.</summary>
internal static class SyncFilePurpose
{
    /// <summary>
    /// Must equal the server's string exactly.
    /// </summary>
    internal const string Photo = "photo";
}

/// <summary>Where a file upload stands.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SyncFileState>))]
internal enum SyncFileState
{
    /// <summary>
    /// Serialized by name through the converter, so renaming a member changes the value sent.
    /// </summary>
    Pending,
    Uploading,
    Complete,
    Failed,
}

/// <summary>How an upload attempt ended.</summary>
internal enum SyncUploadOutcome
{
    /// <summary>
    /// Failed and Unavailable are separate outcomes, as are the sync reasons above.
    /// </summary>
    Complete,
    Waiting,
    Failed,
    Unavailable,
}

/// <summary>One staged file in the upload queue, keyed by its content hash.</summary>
internal sealed class SyncFileEntry
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("mime")] public string? Mime { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = SyncFilePurpose.Photo;
    [JsonPropertyName("variant")] public string Variant { get; set; } = "original";
    [JsonPropertyName("state")] public SyncFileState State { get; set; } = SyncFileState.Pending;
    [JsonPropertyName("upload_id")] public string? UploadId { get; set; }
    [JsonPropertyName("offset")] public long Offset { get; set; }
    [JsonPropertyName("failure")] public string? Failure { get; set; }
    [JsonPropertyName("restarts")] public int Restarts { get; set; }
}

/// <summary>The whole upload queue as queue.json holds it: files by hash, and the hashes each tour needs.</summary>
internal sealed class SyncUploadQueueState
{
    [JsonPropertyName("files")] public Dictionary<string, SyncFileEntry> Files { get; set; } = new();
    [JsonPropertyName("tours")] public Dictionary<string, List<string>> Tours { get; set; } = new();
}

/// <summary>A non-2xx answer from the resumable upload endpoints, with its parsed error body.</summary>
internal sealed class SyncFileException : Exception
{
    internal SyncFileException(int status, SyncErrorBody? body, string? message = null)
        : base(message ?? body?.Message ?? body?.Error ?? $"Upload failed ({status})")
    {
        Status = status;
        Body = body;
    }

    internal int Status { get; }
    internal string? Code => Body?.Error;
    internal SyncErrorBody? Body { get; }
}

/// <summary>A SOP's files could not be synced; the message is safe to show the user.</summary>
internal sealed class SopFileSyncException : Exception
{
    internal SopFileSyncException(SopFileSyncReason reason, string message)
        : base(message)
    {
        Reason = reason;
    }

    internal SopFileSyncReason Reason { get; }
}
