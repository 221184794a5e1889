using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>Kind of message delivered to a WebSocketBus subscriber.</summary>
internal enum BusEventKind
{
    /// <summary>
    /// Subscribers branch on the kind to know how to read the payload.
    /// </summary>
    ChatEvent,       // Application envelope (event/message) with the unwrapped JSON-RPC payload.
    SubscribeAck,    // Server confirmed subscription for a channel.
    BusState,        // Server-side bus state changed (disconnected / unsubscribed).
    ClaudeStream,    // Application line from a Claude stream.
}
