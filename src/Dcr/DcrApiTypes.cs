using System.Text.Json.Serialization;

namespace MelbeNor.Dcr;

/// <summary>Lifecycle of a queued DCR operation. Values match the queue table.</summary>
internal static class DcrSyncStatus
{
    /// <summary>
    /// These exact strings are stored in the queue table. Renaming one strands existing rows.
    /// </summary>
    public const string Pending = "pending";
    public const string Synced = "synced";
    public const string Error = "error";
}

internal static class DcrActivityType
{
    public const string Today = "today";
    public const string Planned = "planned";
}
