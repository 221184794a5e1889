/*
 * Immutable record of one DCR line stored locally, with status constants taken from DcrSyncStatus
 * and defaults set for a newly created line.
 */
using System;

namespace MelbeNor.Dcr;

internal sealed record LocalDcrLine
{
    public const string StatusPending = DcrSyncStatus.Pending;
    public const string StatusSynced = DcrSyncStatus.Synced;
    public const string StatusError = DcrSyncStatus.Error;

    /// <summary>
    /// Each new instance gets a fresh GUID string, but a with-expression copy keeps the source's
    /// value.
    /// </summary>
    public string LocalId { get; init; } = Guid.NewGuid().ToString();
    public int? OdooId { get; init; }
    public string DetailLocalId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string ActivityType { get; init; } = "today";
    public int? CategoryId { get; init; }
    public int Sequence { get; init; } = 10;
    public string SyncStatus { get; init; } = "pending";
    public string LastError { get; init; }
    public int Revision { get; init; }
}
