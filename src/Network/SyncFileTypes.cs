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
