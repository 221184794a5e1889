using System.Text.Json.Nodes;

namespace MelbeNor.Drawings;

/// Markup carried over elsewhere: its uuid, write version and the markup itself.
internal sealed record CarriedTo(string Uuid, int WriteVersion, JsonObject Markup);

/// The server's markup state for one sheet.
internal sealed record MarkupServerInfo
{
    /// <summary>
    /// Every member is optional, because any of them may be absent from a given reply.
    /// </summary>
    public JsonObject? Markup { get; init; }
    public int? WriteVersion { get; init; }
    public int? CurrentSheetRevisionId { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Set when the markup was carried to another sheet. It holds that markup's uuid and write
    /// version.
    /// </summary>
    public CarriedTo? CarriedTo { get; init; }
    public string? Status { get; init; }
    public string? Message { get; init; }
}
