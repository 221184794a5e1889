/*
 * Immutable local record of one photo, tied to a DCR line and detail through their local ids, plus
 * its sync state.
 */
using System;

namespace MelbeNor.Dcr;

internal sealed record LocalDcrPhoto
{
    public const string StatusSynced = DcrSyncStatus.Synced;
    public const string StatusError = DcrSyncStatus.Error;

    public string LocalId { get; init; } = Guid.NewGuid().ToString();
    /// <summary>
    /// This has no default and stays null unless set, while DetailLocalId defaults to empty.
    /// </summary>
    public string LineLocalId { get; init; }
    public string DetailLocalId { get; init; } = "";
    public string LocalPath { get; init; } = "";
    public int? OdooAttachmentId { get; init; }
    public string SyncStatus { get; init; } = "pending";
    public string LastError { get; init; }
}
