using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// Listens to the Odoo web-client bus over a websocket and turns
/// notifications into Melbenor events. One <see cref="OdooBusClient"/>
/// is shared by every assistant channel window.
///
/// WHY THE WEBSOCKET (not long-polling): on a quiet/out-of-business
/// channel the legacy /longpolling/poll answers NOTHING at all and
/// holds the connection open - a stalled HTTP response that then dies at
/// the request timeout and kills the subscription.
/// The websocket has no recv timeout at all: the transport KeepAlive
/// PING/PONGs the connection, so it can sit silent for hours without a
/// single error - exactly how Odoo's own web client listens.
///
/// Protocol:
/// - GET /websocket with the session cookie (+ an Origin header - same host as
///   the cookies) - Odoo's native bus endpoint. With no session for the server,
///   or a refused handshake, a one-time web-session link taken with the API key
///   signs in and its cookies are kept in the jar. No SockJS: modern Odoo sends
///   and expects RAW JSON frames.
/// - First client frame is the subscribe action:
///   {"event_name":"subscribe","data":{"channels":[],"last":<id>}}
///   - "channels" stays empty: the server derives the channels from the
///   session. It also requires "last" (int) on every frame.
/// - Server notifications arrive as a JSON ARRAY of
///   {"id","message":{"type","payload"}} items.
/// Mirrors Delphi TOdooBusClient.
/// </summary>
internal sealed class OdooBusClient : IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly IOdooApiClient _api;
    private readonly ILogger _logger;
    /// <summary>
    /// Every event goes through this callback and is awaited, so a slow handler holds up the loop
    /// that raised it.
    /// </summary>
    private readonly Func<OdooBusEvent, Task> _emit;

    // Touched only under _gate. The watched-channel set is the UNION across
    // every channel window; _lastNotificationId is the highest notification id
    // seen (the subscribe frame's `last` cursor).
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<int> _watched = new();

    // The single shared socket + its loop.
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private bool _connected;
    /// <summary>
    /// Highest notification id seen, sent as "last" on every subscribe frame so a reconnect resumes
    /// after it; it starts at 0.
    /// </summary>
    private int _lastNotificationId;
    /// <summary>
    /// Reset to 0 on each successful connect, so the backoff restarts after any connection that
    /// came up.
    /// </summary>
    private int _reconnectAttempts;

    public OdooBusClient(ISettingsStore settings, IOdooApiClient api, ILogger logger, Func<OdooBusEvent, Task> emit)
    {
        _settings = settings;
        _api = api;
        _logger = logger;
        _emit = emit;
    }

    // ---- public API (serialized on the owning UI thread) ------------

    /// <summary>
    /// Register interest in a channel and (re)subscribe. The connection doesn't
    /// exist before the first call - that's when it's started. Adding a channel
    /// to a LIVE connection re-sends the subscribe frame so its notifications
    /// start flowing; the first <c>SubscribeAck</c> arrives as soon as the socket
    /// is up (immediately if it already is).
    /// </summary>
    public async Task SubscribeAsync(int channelId)
    {
        bool startNeeded;
        await _gate.WaitAsync();
        try
        {
            _watched.Add(channelId);
            _logger.LogInformation(
                "bus subscribe channel={Channel} (total={Total})",
                channelId, _watched.Count);
            // A null or finished loop means no connection is running or it was torn down; only
            // then does a new loop start.
            startNeeded = _loop is null || _loop.IsCompleted;
        }
        finally
        {
            _gate.Release();
        }

        // Read outside the gate, so a drop between here and the send makes the send a silent
        // no-op; the next reconnect re-subscribes and acks all watched channels.
        if (_connected)
        {
            // Already live: (re)send the frame (subscribe is the whole watched
            // set) and ack - nothing else to start.
            await SendSubscribeFrameAsync();
            await _emit(new OdooBusEvent(Kind: BusEventKind.SubscribeAck, ChannelId: channelId, Ok: true));
        }
        else if (startNeeded)
        {
            // The ack for this channel comes from AckAllWatchedAsync once the socket is up, not
            // from here.
            StartLoop();
        }
    }

    /// <summary>
    /// Drop interest in a channel (window closed). When the LAST channel
    /// goes, the socket is torn down. The new union is re-sent as a subscribe
    /// frame on the live connection (sends the {"event_name":"subscribe"} frame).
    /// </summary>
    public async Task UnsubscribeAsync(int channelId)
    {
        bool empty;
        await _gate.WaitAsync();
        try
        {
            _watched.Remove(channelId);
            empty = _watched.Count == 0;
            _logger.LogInformation(
                "bus unsubscribe channel={Channel} (total={Total})",
                channelId, _watched.Count);
        }
        finally
        {
            _gate.Release();
        }

        if (empty)
        {
            // Teardown cancels the loop and aborts the socket; a later SubscribeAsync starts a
            // fresh loop because _loop is then null.
            Teardown();
        }
        else if (_connected)
        {
            await SendSubscribeFrameAsync();   // re-subscribe with the reduced union
        }
    }

    // ---- loop -------------------------------------------------------

    private void StartLoop()
    {
        // Cancels any earlier loop so two loops never share the fields.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // The token is captured when the lambda runs; Teardown sets _cts to null but the loop
        // keeps the cancelled token it already has.
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Open the socket, send the subscribe frame, receive until it
    /// drops, then - if the watched set is still non-empty - reconnect
    /// with exponential backoff. Isolated backoff counter (never
    /// shared with other transports).
    /// </summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            int[] channels;
            await _gate.WaitAsync(ct);
            try
            {
                // Snapshot under the gate so the empty check below doesn't hold the lock across
                // the connect.
                channels = _watched.ToArray();
            }
            finally
            {
                _gate.Release();
            }

            if (channels.Length == 0)
            {
                return;                         // nothing to listen to - exit
            }

            var wsUrl = WebSocketUrl(_settings.ServerUrl ?? string.Empty);
            if (wsUrl is null)
            {
                _logger.LogError("bus: could not derive /websocket URL from {Server}",
                    _settings.ServerUrl);
                // A BusState event with Connected false, and the loop ends for good; nothing
                // retries until a new loop is started.
                await _emit(new OdooBusEvent(Kind: BusEventKind.BusState));
                return;
            }

            try
            {
                using var ws = new ClientWebSocket();
                // The cookie jar is reloaded on every attempt, so a session renewed elsewhere is
                // picked up on reconnect.
                var jar = new PersistentCookieJar(_logger).Load();
                ws.Options.Cookies = jar;

                // The browser WebSocket handshake always sends an Origin header
                // and Odoo validates it against its allowed origins, so the
                // socket presents the server's own HTTP origin.
                var httpOrigin = HttpOrigin(_settings.ServerUrl ?? string.Empty);
                if (httpOrigin is not null)
                {
                    ws.Options.SetRequestHeader("Origin", httpOrigin);
                    if (Uri.TryCreate(httpOrigin, UriKind.Absolute, out var jarHost))
                    {
                        // No Odoo session for this server yet: sign in before connecting.
                        if (jar.GetCookies(jarHost)["session_id"] is null)
                        {
                            await SignInAsync(jar, ct);
                        }
                        // Diagnostic: log which cookies the socket will present
                        // for that origin.
                        var cookies = jar.GetCookies(jarHost);
                        _logger.LogInformation(
                            "bus: {Count} cookie(s) for origin [{Names}], Origin={Origin}",
                            cookies.Count,
                            string.Join(",", cookies.Select(c => c.Name)),
                            httpOrigin);
                    }
                }
                // keepalive is what makes the connection immune to silence.
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                ws.Options.CollectHttpResponseDetails = true;

                _logger.LogInformation("bus: connecting to {Url}", wsUrl);
                try
                {
                    await ws.ConnectAsync(wsUrl, ct);
                }
                catch (WebSocketException) when (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // The saved session is gone: a new one is saved for the next attempt.
                    await SignInAsync(jar, ct);
                    throw;
                }

                // Published only after the connect succeeds, so SendSubscribeFrameAsync never
                // writes to a socket still connecting.
                _ws = ws;
                _connected = true;
                _reconnectAttempts = 0;
                await _emit(new OdooBusEvent(Kind: BusEventKind.BusState, Connected: true));

                await SendSubscribeFrameAsync();
                // Acks every watched channel, including ones added while the socket was down.
                await AckAllWatchedAsync();

                await ReceiveUntilClosedAsync(ws, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop without a backoff; the finally block still reports
                // the disconnect.
                return;                          // torn down by unsubscribe/dispose
            }
            catch (Exception ex)
            {
                _logger.LogInformation("bus: connection error: {Message}", ex.Message);
            }
            finally
            {
                // Runs on every exit from the attempt, so each connect is paired with a Connected
                // false event.
                _connected = false;
                _ws = null;
                await _emit(new OdooBusEvent(Kind: BusEventKind.BusState, Connected: false));
            }

            // Cancellation that arrives after a normal close still stops the loop without a
            // reconnect.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            bool any;
            await _gate.WaitAsync(ct);
            try
            {
                any = _watched.Count > 0;
            }
            finally
            {
                _gate.Release();
            }

            if (!any)
            {
                return;
            }

            // A socket that drops is a real error (unlike a quiet poll):
            // reconnect with backoff.
            _reconnectAttempts++;
            // The wait doubles with each attempt and is capped by the exponent limit of 5, then by
            // 30: attempts 1 to 5 wait 2, 4, 8, 16 and 30 seconds, and every later attempt waits
            // 30.
            var delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(_reconnectAttempts, 5))));
            _logger.LogInformation("bus: reconnect in {Delay}s (attempt {Attempt})",
                delay.TotalSeconds, _reconnectAttempts);
            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                // Break and return both end the loop; the disconnect was already reported.
                break;                           // torn down while backing off
            }
        }
    }

    /// <summary>
    /// Receive text frames until the server closes the socket, assembling
    /// multi-frame messages. Each complete frame is one notification
    /// burst -> HandleNotificationsAsync.
    /// </summary>
    private async Task ReceiveUntilClosedAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var frame = new MemoryStream();
        // Each pass reads one whole message; a close frame ends the loop and returns to the
        // reconnect logic.
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // The stream is reused for each message; resetting its length drops the bytes of the
            // previous message.
            frame.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _logger.LogInformation("bus: server closed the socket");
                    return;
                }
                frame.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // GetBuffer can be longer than the data, so only frame.Length bytes are decoded.
            var body = Encoding.UTF8.GetString(frame.GetBuffer(), 0, (int)frame.Length);
            await HandleNotificationsAsync(body);
        }
    }

    /// <summary>
    /// Opens a one-time web-session link, taken with the API key, as a browser would, and keeps
    /// the session cookie it sets in the jar on this PC.
    /// </summary>
    private async Task SignInAsync(CookieContainer jar, CancellationToken ct)
    {
        var link = await _api.CreateWebSessionAsync("/odoo", ct);
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = jar, AllowAutoRedirect = false });
        using var answer = await http.GetAsync(link, ct);
        new PersistentCookieJar(_logger).Save(jar);
        _logger.LogInformation("bus: signed in with a web session");
    }

    private void Teardown()
    {
        _cts?.Cancel();
        _cts = null;
        _loop = null;
        _connected = false;
        // Abort can throw on a socket that is already disposed; teardown has to finish anyway.
        try { _ws?.Abort(); } catch { /* ignore */ }
        _ws = null;
    }

    // ---- frames -----------------------------------------------------

    private async Task SendSubscribeFrameAsync()
    {
        // Copied to a local because the loop may set _ws to null at the same time.
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open)
        {
            return;
        }
        int last;
        int[] channels;
        await _gate.WaitAsync();
        try
        {
            last = _lastNotificationId;
            channels = _watched.ToArray();
        }
        finally
        {
            _gate.Release();
        }

        var payload = BuildSubscribeFrame(channels, last);
        var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(payload));
        try
        {
            // The send is not cancellable, so it can finish even during teardown; a failed send is
            // only logged, and the receive loop notices the drop.
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("bus: subscribe send failed: {Message}", ex.Message);
        }
    }

    private async Task AckAllWatchedAsync()
    {
        int[] channels;
        await _gate.WaitAsync();
        try
        {
            channels = _watched.ToArray();
        }
        finally
        {
            _gate.Release();
        }
        foreach (var cid in channels)
        {
            await _emit(new OdooBusEvent(Kind: BusEventKind.SubscribeAck, ChannelId: cid, Ok: true));
        }
    }

    private async Task HandleNotificationsAsync(string json)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch
        {
            return;
        }
        // Only an array of notifications counts; any other valid JSON shape is dropped.
        if (root is not JsonArray items)
        {
            return;
        }
        foreach (var item in items)
        {
            if (item is null) continue;
            JsonNode? part = null;
            int? channelId;
            bool watched;
            try
            {
                var notificationId = AsInt(item["id"]);
                // The cursor only ever increases, so a replayed or out-of-order id never moves it
                // back. It is written here without the gate.
                if (notificationId is int nid && nid > _lastNotificationId)
                {
                    _lastNotificationId = nid;
                }
                var type = (item["message"]?["type"]?.GetValue<string>() ?? "").ToLowerInvariant();
                if (type == "claude.stream")
                {
                    // The agent's content part: hand it to the channel window.
                    part = item["message"]?["payload"];
                }
                channelId = ChannelIdForNotification(item);
            }
            catch
            {
                // A malformed item is skipped without stopping the rest of the batch, and an id
                // already read still advances the cursor.
                continue;
            }

            // Streamed content goes to every window with no channel filter; only new-message
            // notifications are checked against the watched set.
            if (part is not null)
            {
                await _emit(new OdooBusEvent(Kind: BusEventKind.ClaudeStream, Payload: part));
            }
            else if (channelId is int cid)
            {
                await _gate.WaitAsync();
                try
                {
                    watched = _watched.Contains(cid);
                }
                finally
                {
                    _gate.Release();
                }
                if (watched)
                {
                    await _emit(new OdooBusEvent(Kind: BusEventKind.ChatEvent, ChannelId: cid));
                }
            }
        }
    }

    // ---- pure helpers (shape-tested) ---------------------------------

    private static int? AsInt(JsonNode? n)
    {
        if (n is null)
        {
            return null;
        }

        try
        {
            return n.GetValue<int>();
        }
        catch
        {
            try
            {
                // A number such as 42.0 is accepted and truncated to 42 when the exact int read
                // fails.
                return (int)n.GetValue<double>();
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Build the subscribe frame the Odoo browser client sends on
    /// connect: {"event_name":"subscribe","data":{"channels":[],"last":N}}.
    /// "channels" stays empty - the server derives channels from the
    /// session (see class remarks), so <paramref name="channels"/> is
    /// ignored.
    /// Internal so the shape can be pinned in tests. Mirrors Delphi
    /// BuildSubscribeFrame.
    /// </summary>
    internal static string BuildSubscribeFrame(int[] channels, int last)
        => "{\"event_name\":\"subscribe\",\"data\":{\"channels\":[],\"last\":" + last + "}}";

    /// <summary>
    /// From one notification item, return the channel id when it
    /// is a new-message notification: the type must contain
    /// "new_message" (case-insensitive), and the payload's "id" is
    /// the channel id. Anything else -> null.
    /// Internal so the filter can be pinned in tests. Mirrors Delphi
    /// ChannelIdForNotification.
    /// </summary>
    internal static int? ChannelIdForNotification(JsonNode item)
    {
        var message = item["message"];
        if (message is null)
        {
            return null;
        }

        var type = (message["type"]?.GetValue<string>() ?? "").ToLowerInvariant();
        if (!type.Contains("new_message"))
        {
            return null;
        }

        return AsInt(message["payload"]?["id"]);
    }

    /// <summary>
    /// The scheme://host[:port] of the Odoo origin: Odoo's websocket Origin
    /// check compares exactly that against its allowlist - so this is what
    /// the socket must present. Null when the URL is unusable.
    /// Internal so it can be pinned in tests. Mirrors Delphi HttpOrigin.
    /// </summary>
    internal static string? HttpOrigin(string serverUrl)
    {
        // Trailing slashes are trimmed before parsing, so a server URL written with or without a
        // final slash gives the same origin.
        if (!Uri.TryCreate((serverUrl ?? string.Empty).TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    /// <summary>
    /// The Odoo web client's websocket endpoint, derived from the server
    /// base URL: http(s)://host -> ws(s)://host/websocket. Null when the
    /// URL is unusable. Internal so the derivation can be pinned in
    /// tests. Mirrors Delphi WebSocketURL.
    /// </summary>
    internal static Uri? WebSocketUrl(string serverUrl)
    {
        if (!Uri.TryCreate((serverUrl ?? string.Empty).TrimEnd('/'), UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Any scheme other than "http", https included, maps to wss.
        var scheme = uri.Scheme == "http" ? "ws" : "wss";
        return new UriBuilder(uri)
        {
            Scheme = scheme, Path = "/websocket", Query = string.Empty
        }.Uri;
    }

    public void Dispose()
    {
        Teardown();
    }
}
