// Stand-in for Odoo's /websocket bus: a browser session (from a web-session link) subscribes, and
// every message posted to a discuss channel is pushed to the subscribed sockets.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private readonly HashSet<string> _busSessions = [];
    private readonly List<WebSocket> _sockets = [];
    private int _busId;

    private void MapBus(WebApplication app)
    {
        app.Map("/websocket", async (HttpContext ctx) =>
        {
            bool known;
            lock (_gate) known = ctx.Request.Cookies["session_id"] is { } s && _busSessions.Contains(s);
            if (!ctx.WebSockets.IsWebSocketRequest || !known)
            {
                ctx.Response.StatusCode = known ? 400 : 401;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var frame = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (frame.MessageType == WebSocketMessageType.Close) break;
                    var text = Encoding.UTF8.GetString(buffer, 0, frame.Count);
                    if ((string?)JsonNode.Parse(text)?["event_name"] == "subscribe")
                        lock (_gate) if (!_sockets.Contains(socket)) _sockets.Add(socket);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                lock (_gate) _sockets.Remove(socket);
            }
        });

        // What another user's post does in Odoo: the message goes to the channel's listeners.
        app.MapPost("/api/v1/discuss/channel/{id:int}/post", async (int id, HttpRequest req) =>
        {
            var body = (string?)(await BodyAsync(req))["body"] ?? "";
            List<WebSocket> sockets;
            int notification;
            lock (_gate)
            {
                sockets = [.. _sockets];
                notification = ++_busId;
            }
            var json = new JsonArray(new JsonObject
            {
                ["id"] = notification,
                ["message"] = new JsonObject
                {
                    ["type"] = "discuss.channel/new_message",
                    ["payload"] = new JsonObject { ["id"] = id, ["message"] = new JsonObject { ["id"] = NextId(), ["body"] = body } },
                },
            }).ToJsonString();
            foreach (var socket in sockets)
                await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
            return Results.Json(new JsonObject { ["ok"] = true, ["notified"] = sockets.Count });
        });
    }
}
