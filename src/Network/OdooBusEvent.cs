using System.Text.Json.Nodes;

namespace MelbeNor.Network;

/// <summary>
/// One event raised by <see cref="OdooBusClient"/>: a subscribe
/// acknowledgement, a connection state change, a new message on a
/// watched channel, or a streamed assistant content part.
/// </summary>
internal readonly record struct OdooBusEvent(
    BusEventKind Kind,
    int ChannelId = 0,
    int? AfterId = null,
    bool Ok = false,
    string? Error = null,
    bool Connected = false,
    JsonNode? Payload = null);
