using System;

namespace MelbeNor.Dcr;

/// <summary>
/// One site's daily report for one date, as kept on this PC. A new draft starts pending, so the
/// sync engine creates it on the server; OdooId stays null until then.
/// </summary>
internal sealed record LocalDcrDetail
{
    public const string StateDraft = "draft";
    public const string StateSubmitted = "submitted";

    public string LocalId { get; init; } = Guid.NewGuid().ToString();
    public int? OdooId { get; init; }
    public int SiteId { get; init; }
    /// <summary>yyyy-MM-dd.</summary>
    public string DetailDate { get; init; } = "";
    public string State { get; init; } = StateDraft;
    public string SyncStatus { get; init; } = DcrSyncStatus.Pending;
    public string? LastError { get; init; }
}
