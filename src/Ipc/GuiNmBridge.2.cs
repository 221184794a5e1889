/*
 * Connects the GUI process and its native host over a named pipe, one per logon session, that
 * carries UTF-8 JSON frames, each preceded by its length. The listener accepts one connection per
 * message, reads a single frame and routes it by its "type" field to a callback set through an On*
 * method; for two types it also writes one reply frame before closing. A connection whose first
 * frame is subscribeEvents stays open as an event sink, and the Push* methods write later frames
 * to each registered sink under a shared gate. The Send* and Request* methods are the client side:
 * each opens a fresh connection, writes one frame, may read one reply, and swallows connection
 * failures. StartEventStreamAsync keeps a subscribing connection open and hands each incoming
 * frame to the handler registered with Subscribe for its type.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using MelbeNor.Services;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Ipc;

/// <summary>
/// Minimal NM bridge for the GUI process. Listens on a named pipe and serves
/// <c>requestCredentials</c> messages that typically come from the Odoo
/// extension via the native host when the mothership tab is focused.
/// </summary>
internal sealed class GuiNmBridge : IDisposable
{
    /// <summary>
    /// Runs the accept loop on the thread pool and returns at once. Each message case reads its
    /// callback field when that message arrives, so a handler registered after this call misses any
    /// messages handled before it was set.
    /// </summary>
    internal void StartListening() =>
        _listenerTask = Task.Run(() => ListenLoopAsync(_cts.Token));

    /// <summary>
    /// Including the session id keeps one pipe per logon session, so two users on the same machine
    /// each reach their own GUI. If the session id cannot be read, 0 is used and the name becomes
    /// "MelbeNor.0".
    /// </summary>
    private static string PipeName => $"MelbeNor.{GetSessionId()}";

    /// <summary>
    /// Cancels the accept loop and is passed to every per-client handler, so Dispose stops both the
    /// loop and any reads still pending.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly ILogger<GuiNmBridge> _logger;
    private Task? _listenerTask;
    /// <summary>
    /// Single-slot callbacks filled by the On* methods below. HandleClientAsync reads the matching
    /// field for each message type and skips the action while the field is null.
    /// </summary>
    private Func<string, string, Task>? _onTourStart;
    private Func<Task>? _onTourStop;
    private Func<Task>? _onTourCancel;
    private Action<bool>? _onTourPauseState;
    private Action? _onTimerChanged;
    private Func<Dictionary<string, string>, Task>? _onTourSaved;
    private Func<string, Task>? _onTourExportReady;
    private Func<string, string, Task>? _onTourPushReady;
    private Action<int?>? _onFocusTourComposer;
    private Func<string?>? _credentialsProvider;
    private Func<string, Task>? _onAuthCallback;
    private Func<Task>? _onCaptureRegion;
    private Action<string>? _onOpenWindow;
    private Func<bool>? _onQueryComposerState;
    private Func<string, Task>? _onOpenFile;
    // Dictation callbacks
    private Action<string>? _onStartDictation;
    private Action? _onStopDictation;
    private Action<string?>? _onExtensionAlive;

    // Subscription-based event stream for all mothership→GUI push events
    private readonly Dictionary<string, Func<Dictionary<string, string>, Task>> _subscriptions = new();

    // Long-lived subscribers that receive pushed events (scrollUp, scrollDown, ...)
    private readonly List<NamedPipeServerStream> _eventSinks = new();
    /// <summary>
    /// Guards _eventSinks, which the accept side adds to, PushEventAsync removes from and Dispose
    /// clears, possibly on different threads.
    /// </summary>
    private readonly object _sinkLock = new();
    // Serialises frame writes so that concurrent pushes never interleave a
    // length header and body on the same sink.
    private readonly SemaphoreSlim _pushGate = new(1, 1);

    /// <summary>
    /// Construction does not open the pipe; nothing is served until StartListening is called.
    /// </summary>
    public GuiNmBridge(ILogger<GuiNmBridge> logger) => _logger = logger;

    /// <summary>
    /// Wraps a handler that takes no arguments so it ignores the payload dictionary. Registering
    /// the same event name again, through either overload, replaces the earlier handler.
    /// </summary>
    internal void Subscribe(string eventName, Func<Task> handler) =>
        _subscriptions[eventName] = _ => handler();

    internal void Subscribe(string eventName, Func<Dictionary<string, string>, Task> handler) =>
        _subscriptions[eventName] = handler;

    /// <summary>
    /// Each setter replaces any earlier callback, so only the last registration for a message type
    /// is invoked.
    /// </summary>
    internal void OnTourStart(Func<string, string, Task> h) => _onTourStart = h;
    internal void OnTourStop(Func<Task> h) => _onTourStop = h;
    internal void OnTourCancel(Func<Task> h) => _onTourCancel = h;
    internal void OnTourPauseState(Action<bool> h) => _onTourPauseState = h;
    internal void OnTimerChanged(Action h) => _onTimerChanged = h;
    internal void OnTourSaved(Func<Dictionary<string, string>, Task> h) => _onTourSaved = h;
    internal void OnTourExportReady(Func<string, Task> h) => _onTourExportReady = h;
    /// <summary>
    /// The handler is called only when the incoming path is non-empty; pushId may still arrive as
    /// an empty string.
    /// </summary>
    internal void OnTourPushReady(Func<string, string, Task> h) => _onTourPushReady = h; // (pushId, path)
    internal void OnFocusTourComposer(Action<int?> h) => _onFocusTourComposer = h;

    /// <summary>
    /// Whatever string the provider returns is written back verbatim as the reply frame. If no
    /// provider is set, or it returns null, a fixed "connected": false response is sent instead.
    /// </summary>
    internal void OnRequestCredentials(Func<string?> provider) => _credentialsProvider = provider;
    internal void OnAuthCallback(Func<string, Task> handler) => _onAuthCallback = handler;
    internal void OnCaptureRegion(Func<Task> handler) => _onCaptureRegion = handler;
    internal void OnOpenWindow(Action<string> handler) => _onOpenWindow = handler;
    internal void OnOpenFile(Func<string, Task> handler) => _onOpenFile = handler;
    internal void OnQueryComposerState(Func<bool> h) => _onQueryComposerState = h;
    internal void OnStartDictation(Action<string> h) => _onStartDictation = h;
    internal void OnStopDictation(Action h) => _onStopDictation = h;
    internal void OnExtensionAlive(Action<string?> h) => _onExtensionAlive = h;

    // ------------------------------------------------------------------
    // Outbound events (GUI → mothership, pushed over persistent pipe)
    // ------------------------------------------------------------------

    internal Task PushTourStartAsync()          => PushEventAsync("{\"type\":\"tourStart\"}");
    internal Task PushTourStopAsync()           => PushEventAsync("{\"type\":\"tourStop\"}");
    internal Task PushTourTogglePauseAsync()    => PushEventAsync("{\"type\":\"tourTogglePause\"}");
    internal Task PushTourCancelAsync()         => PushEventAsync("{\"type\":\"tourCancel\"}");
    internal Task PushTimerChangedAsync()               => PushEventAsync("{\"type\":\"timerChangedByApp\"}");
    /// <summary>
    /// stepJson is inserted raw, without JQ, so it must already be a valid JSON value. sessionId is
    /// escaped and quoted.
    /// </summary>
    internal Task PushTourStepCapturedAsync(string sessionId, string stepJson) =>
        PushEventAsync($"{{\"type\":\"tourStepCaptured\",\"session_id\":{JQ(sessionId)},\"step\":{stepJson}}}");

    /// <summary>
    /// True once at least one subscribeEvents connection has been accepted and not yet dropped
    /// after a failed write.
    /// </summary>
    internal bool HasEventSinks { get { lock (_sinkLock) return _eventSinks.Count > 0; } }

    internal Task PushTourSavedAsync(int tourId, string tourName)
    {
        // Keep this flat and simple — the existing event parser in this bridge
        // only recognises string values, not nested objects.
        return PushEventAsync(
            $"{{\"type\":\"tourSaved\",\"tour_id\":{tourId},\"tour_name\":{JQ(tourName)}}}");
    }

    internal Task PushDictationStartedAsync()   => PushEventAsync("{\"type\":\"dictationStarted\"}");
    /// <summary>
    /// is_final is written as a bare JSON boolean, not a string.
    /// </summary>
    internal Task PushDictationResultAsync(string text, bool isFinal) =>
        PushEventAsync($"{{\"type\":\"dictationResult\",\"text\":{JQ(text)},\"is_final\":{(isFinal ? "true" : "false")}}}");
    internal Task PushDictationErrorAsync(string code) =>
        PushEventAsync("{\"type\":\"dictationError\",\"error\":" + JQ(code) + "}");
    /// <summary>
    /// The invariant culture keeps the decimal point: 0.5 is written as 0.5, not 0,5, which would
    /// not parse as JSON.
    /// </summary>
    internal Task PushDictationLevelAsync(double level) =>
        PushEventAsync("{\"type\":\"dictationLevel\",\"level\":" + level.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
    internal Task PushDisconnectAsync()         => PushEventAsync("{\"type\":\"disconnect\"}");

    /// <summary>
    /// Writes one framed message to each current sink in turn. A sink whose write throws is removed
    /// and disposed, and the method goes on to the next sink instead of failing. The returned task
    /// completes after all sinks have been tried.
    /// </summary>
    private async Task PushEventAsync(string json)
    {
        List<NamedPipeServerStream> sinks;
        // Copies the list under the lock so the awaited writes run without holding it and can
        // remove broken sinks from the live list.
        lock (_sinkLock)
            sinks = _eventSinks.ToList();

        int delivered = 0;
        foreach (var s in sinks)
        {   // Sends one frame over the framed sink pipe
            try
            {
                // The gate is taken per sink and per frame, so a concurrent push cannot slip its
                // header between another push's header and body.
                await _pushGate.WaitAsync();
                try { await SendRawAsync(s, json, CancellationToken.None); }
                finally { _pushGate.Release(); }
                delivered++;
            }
            catch
            {
                // Sink broken — drop it; it will reconnect
                lock (_sinkLock) { _eventSinks.Remove(s); }
                // Disposal errors on a pipe that is already broken are ignored; the sink has
                // already been removed.
                try { s.Dispose(); } catch { }
            }
        }
        // Only the first 80 characters of the message are logged, so large payloads do not flood
        // the debug log.
        _logger.LogDebug("PushEvent delivered to {N}/{Total} sink(s): {Json}", delivered, sinks.Count,
            json.Length > 80 ? json[..80] : json);
    }

    // Persistent subscriber: GUI connects here once and holds the connection open.
    // The native host detects it and keeps it alive; PushEventAsync writes into it.
    internal async Task StartEventStreamAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new client stream is created on each retry. The using scope ends with the try
                // block, so a dropped connection is disposed before the retry delay.
                using var client = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Gives up after 2000 ms if no server instance accepts. The timeout goes to the
                // generic catch, which logs it and retries.
                await client.ConnectAsync(2000, ct);
                // The first frame must be subscribeEvents, so the server side keeps this
                // connection open as a sink instead of disposing it after one message.
                await SendRawAsync(client, "{\"type\":\"subscribeEvents\"}", ct);

                // Read push events and dispatch to registered handlers
                while (!ct.IsCancellationRequested)
                {
                    var incoming = await ReceiveAsync(client, ct);
                    // Null means the stream closed, or a frame had a bad length or was cut short.
                    // The inner loop then ends and the outer loop reconnects.
                    if (incoming is null) break;
                    DispatchEvent(incoming);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "event stream disconnected — retrying");
            }

            // Waits 1.5 s between attempts. Cancellation during the wait ends the loop.
            try { await Task.Delay(1500, ct); }
            catch { break; }
        }
    }

    /// <summary>
    /// Parses one pushed frame, looks up the handler for its "type", and passes every other
    /// non-null top-level property as a string. A frame with no type or an unknown type is ignored.
    /// Parse errors are logged at debug level and not rethrown, so one malformed frame does not end
    /// the stream.
    /// </summary>
    private void DispatchEvent(string json)
    {
        try
        {
            var node    = System.Text.Json.Nodes.JsonNode.Parse(json);
            var type    = node?["type"]?.GetValue<string>() ?? string.Empty;

            if (string.IsNullOrEmpty(type) || !_subscriptions.TryGetValue(type, out var handler))
                return; // no listener for this event type — ignore

            // Values are stored via JsonNode.ToString, so
            // {"type":"tourSaved","tour_id":42,"tour_name":"A"} yields tour_id = "42" and
            // tour_name = "A". Properties whose value is JSON null are left out.
            var payload = new Dictionary<string, string>();
            if (node is System.Text.Json.Nodes.JsonObject obj)
                foreach (var kv in obj)
                    if (kv.Key != "type" && kv.Value is not null)
                        payload[kv.Key] = kv.Value.ToString();

            // Fire & forget — handler is responsible for marshalling to UI thread
            _ = handler(payload);
        }
        catch (Exception ex)
        {
            // Only exceptions thrown before the handler returns its task land here. A failure
            // inside the returned task is not observed, because the task is discarded.
            _logger.LogDebug(ex, "event dispatch failed");
        }
    }

    /// <summary>
    /// Ask the mothership whether its Composer / Tasks panel is currently open & visible.
    /// Resolves false on timeout or if no native host is reachable.
    /// </summary>
    internal async Task<bool> RequestComposerStateAsync(TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // One timeout covers connect, send and receive together. With a 2 s timeout, a
            // connection that takes 1.5 s leaves 0.5 s for the reply.
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token);
            await SendRawAsync(client, "{\"type\":\"queryComposerState\"}", cts.Token);
            var responseJson = await ReceiveAsync(client, cts.Token);
            if (responseJson is null) return false;
            var node = System.Text.Json.Nodes.JsonNode.Parse(responseJson);
            // A reply without is_open gives false. A non-boolean is_open throws, and the catch
            // also turns that into false.
            return node?["is_open"]?.GetValue<bool>() ?? false;
        }
        catch { return false; }
    }

    // Sends startDictation with the configured language code to the mothership.
    internal async Task SendStartDictationAsync(string lang)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Connects with a fixed 2000 ms timeout and no token. The frame is written and the
            // connection closed without waiting for any reply.
            await client.ConnectAsync(2000);
            await SendRawAsync(client, $"{{\"type\":\"startDictation\",\"lang\":{JQ(lang)}}}", CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "SendStartDictation failed"); }
    }

    // Sends stopDictation to the mothership.
    internal async Task SendStopDictationAsync()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000);
            await SendRawAsync(client, "{\"type\":\"stopDictation\"}", CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "SendStopDictation failed"); }
    }

    /// <summary>
    /// Client side: connect to the GUI's named pipe, request stored credentials.
    /// Returns JSON string or null if GUI is not running.
    /// </summary>
    internal async Task<string?> RequestCredentialsAsync(TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token);
            await SendRawAsync(client, "{\"type\":\"requestCredentials\"}", cts.Token);
            // The reply is returned as raw JSON text without parsing. Null here means the pipe
            // closed or the frame was invalid.
            return await ReceiveAsync(client, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "requestCredentials: GUI process not available");
            return null;
        }
    }

    /// <summary>
    /// Sent after parsing a .gadp: hands the bundle over so it can be relayed
    /// to the mothership (the access token never touches this pipe).
    /// </summary>
    internal async Task SendTourExportReadyAsync(string payloadJson, CancellationToken ct)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000, ct);
            // payloadJson is escaped and sent as a JSON string, not as a nested object. The
            // receiving case reads it back with GetValue<string>, which recovers the original
            // text.
            await SendRawAsync(client,
                $"{{\"type\":\"tourExportReady\",\"payload\":{JQ(payloadJson)}}}", ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to send tourExportReady to GUI"); }
    }

    /// <summary>
    /// Sent after writing a tour-push payload file: passes its id and path so
    /// it can be read and relayed to the mothership (same path as the .gadp
    /// export — the access token never touches this pipe).
    /// </summary>
    internal async Task SendTourPushReadyAsync(string pushId, string path, CancellationToken ct)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000, ct);
            // Both values are escaped and quoted. The receiver ignores the message when path is
            // empty.
            await SendRawAsync(client,
                $"{{\"type\":\"tourPushReady\",\"pushId\":{JQ(pushId)},\"path\":{JQ(path)}}}", ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to send tourPushReady to GUI"); }
    }

    /// <summary>
    /// Fire-and-forget: ask the GUI to make a mothership tour active and open Tasks.
    /// No-op if the GUI process isn't running.
    /// </summary>
    internal void SendFocusTourComposer(int? tourId)
    {
        // Runs detached, so the caller never waits. Failures, including the 1000 ms connect
        // timeout, are only logged at debug level.
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await client.ConnectAsync(1000);
                // tour_id is left out when there is no value. The receiving side then reads the
                // missing property as null.
                var msg = tourId is { } id
                    ? $"{{\"type\":\"focusTourComposer\",\"tour_id\":{id}}}"
                    : "{\"type\":\"focusTourComposer\"}";
                await SendRawAsync(client, msg, CancellationToken.None);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "SendFocusTourComposer failed"); }
        });
    }

    /// <summary>
    /// Heartbeat from the native host: it just received <c>{type:"ping"}</c> from
    /// the extension, which means the Odoo content script is loaded and waiting.
    /// </summary>
    internal Task SendExtensionAliveAsync(string? origin) =>
        SendSimpleAsync("{\"type\":\"extensionAlive\",\"origin\":" + JQ(origin) + "}");

    internal async Task SendStartTourRecordingAsync(string sessionId, string odooTabUrl)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Uses a fixed 2000 ms connect timeout without cancellation, like the other one-way
            // senders. Failures are logged as warnings.
            await client.ConnectAsync(2000);
            await SendRawAsync(client,
                $"{{\"type\":\"startTourRecording\",\"session_id\":{JQ(sessionId)},\"odoo_tab_url\":{JQ(odooTabUrl)}}}",
                CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "SendStartTourRecording failed"); }
    }
    /// <summary>
    /// Sent through SendSimpleAsync, so failures are logged at debug level and never reach the
    /// caller.
    /// </summary>
    internal Task SendStopTourRecordingAsync()  => SendSimpleAsync("{\"type\":\"stopTourRecording\"}");
    internal Task SendCancelTourRecordingAsync() => SendSimpleAsync("{\"type\":\"cancelTourRecording\"}");
    /// <summary>
    /// paused is written as a bare JSON boolean. The receiver treats a missing value as false.
    /// </summary>
    internal Task SendTourPauseStateAsync(bool paused) => SendSimpleAsync($"{{\"type\":\"tourPauseState\",\"paused\":{(paused ? "true" : "false")}}}");
    internal Task SendTimerChangedAsync()               => SendSimpleAsync("{\"type\":\"timerChanged\"}");

    /// <summary>Fire-and-forget: connect, send a simple JSON message, disconnect.</summary>
    private async Task SendSimpleAsync(string json)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Connects within 2000 ms, writes one frame and closes. The receiver sends no reply
            // for these message types.
            await client.ConnectAsync(2000);
            await SendRawAsync(client, json, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The whole message text is logged, unlike PushEventAsync, which cuts it to 80
            // characters.
            _logger.LogDebug(ex, "pipe send failed: {Json}", json);
        }
    }

    /// <summary>
    /// Fires an authCallback message to the running GUI process.
    /// Called by the second-instance handler when the OS delivers
    /// an OAuth callback URI while MelbeNor is already open.
    /// </summary>
    internal static async Task SendAuthCallbackAsync(string callbackUrl)
    {
        // This method and the other static senders use the static Serilog logger, because they run
        // without an instance and so have no injected ILogger.
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Five seconds covers both connecting and writing. The frame is sent without waiting
            // for any acknowledgement.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            var payload = $"{{\"type\":\"authCallback\",\"url\":{JQ(callbackUrl)}}}";
            await SendRawAsync(client, payload, cts.Token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Auth callback pipe failed — MelbeNor GUI process is not running");
        }
    }

    /// <summary>
    /// Fires a captureRegion message to the running GUI, which triggers
    /// a capture of the configured region.
    /// </summary>
    internal static async Task SendCaptureRegionAsync()
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // If connecting times out after 5 s, the method logs a warning and returns normally.
            await client.ConnectAsync(cts.Token);
            await SendRawAsync(client, "{\"type\":\"captureRegion\"}", cts.Token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Capture-region pipe failed — MelbeNor GUI process is not running");
        }
    }

    internal static async Task SendOpenFileAsync(string filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            // The path is escaped, so backslashes in a Windows path survive the JSON round trip.
            // The receiver ignores an empty path.
            await SendRawAsync(client, $"{{\"type\":\"openFile\",\"path\":{JQ(filePath)}}}", cts.Token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Open-file pipe failed — MelbeNor GUI process is not running");
        }
    }

    internal static async Task SendOpenWindowAsync(string section)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            // section is escaped. If it is missing on the receiving side, the callback gets an
            // empty string.
            await SendRawAsync(client, $"{{\"type\":\"openWindow\",\"section\":{JQ(section)}}}", cts.Token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Open-window pipe failed — MelbeNor GUI process is not running");
        }
    }

    /// <summary>
    /// Creates one server instance per iteration and waits for a single client. The connected
    /// instance is handed to its own task, and the loop at once opens the next instance, so several
    /// clients can be served in parallel up to the OS instance limit.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // CurrentUserOnly limits connections to the same user account. Together with the
                // session-scoped name, only that user's processes in this session reach this
                // instance.
                var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

                await server.WaitForConnectionAsync(ct);
                // Once the connection is accepted it belongs to the handler task, which disposes
                // it unless it becomes a sink.
                _ = Task.Run(() => HandleClientAsync(server, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Pipe listener error");
                // Waits half a second after a listener error before retrying. Cancellation during
                // this wait throws out of the loop and ends it.
                await Task.Delay(500, ct);
            }
        }
    }

    /// <summary>
    /// Reads exactly one frame, acts on its type and, unless the connection subscribed, disposes
    /// it. Missing string fields fall back to defaults, and unknown types are ignored. A field of
    /// the wrong JSON kind makes GetValue throw; that is logged at debug level and the connection
    /// is closed.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Set only for subscribeEvents. It tells the finally block to leave the stream open for
        // later pushes.
        bool isSink = false;
        try
        {
            var incoming = await ReceiveAsync(server, ct);
            if (incoming is not null)
            {
                // Invalid JSON throws here and goes to the catch, so the message is dropped
                // without a reply.
                var node = System.Text.Json.Nodes.JsonNode.Parse(incoming);
                var type = node?["type"]?.GetValue<string>() ?? string.Empty;

                switch (type)
                {
                    case "subscribeEvents":
                        // Register as a long-lived event sink; keep the stream open so PushEventAsync can write to it
                        lock (_sinkLock) { _eventSinks.Add(server); }
                        // The stream is now shared through _eventSinks. From here PushEventAsync
                        // or Dispose is responsible for disposing it.
                        isSink = true;
                        break;

                    case "queryComposerState":
                    {
                        var isOpen = _onQueryComposerState?.Invoke() ?? false;
                        // Replies on the same connection. With no callback registered, the answer
                        // is false.
                        await SendRawAsync(server, $"{{\"is_open\":{(isOpen ? "true" : "false")}}}", ct);
                        break;
                    }

                    case "startDictation":
                    {
                        // When the message carries no lang, "en-US" is used.
                        var lang = node?["lang"]?.GetValue<string>() ?? "en-US";
                        _onStartDictation?.Invoke(lang);
                        break;
                    }

                    case "stopDictation":
                        _onStopDictation?.Invoke();
                        break;

                    case "extensionAlive":
                    {
                        var origin = node?["origin"]?.GetValue<string>();
                        _onExtensionAlive?.Invoke(origin);
                        break;
                    }

                    case "requestCredentials":
                        await HandleCredentialsRequestAsync(server, ct);
                        break;

                    case "tourExportReady":
                    {
                        // A missing payload is passed on as an empty string, and the callback is
                        // still invoked.
                        var payload = node?["payload"]?.GetValue<string>() ?? string.Empty;
                        if (_onTourExportReady is not null)
                            await _onTourExportReady(payload);
                        break;
                    }

                    case "tourPushReady":
                    {
                        var path   = node?["path"]?.GetValue<string>()   ?? string.Empty;
                        var pushId = node?["pushId"]?.GetValue<string>() ?? string.Empty;
                        // A message without a path is dropped, while an empty pushId is still
                        // passed through.
                        if (_onTourPushReady is not null && path.Length > 0)
                            await _onTourPushReady(pushId, path);
                        break;
                    }

                    case "focusTourComposer":
                    {
                        // Reads the id as a nullable int, so a missing tour_id or a JSON null
                        // gives null instead of throwing.
                        int? tourId = node?["tour_id"]?.GetValue<int?>();
                        _onFocusTourComposer?.Invoke(tourId);
                        break;
                    }

                    case "startTourRecording":
                        if (_onTourStart is not null)
                        {
                            // A missing session_id becomes an empty string. A missing odoo_tab_url
                            // stays null and is passed on as null.
                            var sessionId = node?["session_id"]?.GetValue<string>() ?? string.Empty;
                            var tabUrl    = node?["odoo_tab_url"]?.GetValue<string>();
                            await _onTourStart(sessionId, tabUrl!);
                        }
                        break;

                    case "stopTourRecording":
                        if (_onTourStop is not null) await _onTourStop();
                        break;

                    case "cancelTourRecording":
                        if (_onTourCancel is not null) await _onTourCancel();
                        break;

                    case "tourPauseState":
                    {
                        // A missing paused field counts as not paused.
                        var paused = node?["paused"]?.GetValue<bool>() ?? false;
                        _onTourPauseState?.Invoke(paused);
                        break;
                    }

                    case "timerChanged":
                        _onTimerChanged?.Invoke();
                        break;

                    case "authCallback":
                    {
                        // A missing url is passed on as an empty string. The callback is awaited
                        // before the connection closes.
                        var cbUrl = node?["url"]?.GetValue<string>() ?? string.Empty;
                        if (_onAuthCallback is not null)
                            await _onAuthCallback(cbUrl);
                        break;
                    }

                    case "captureRegion":
                        if (_onCaptureRegion is not null)
                            await _onCaptureRegion();
                        break;

                    case "openWindow":
                    {
                        // A missing section is passed on as an empty string.
                        var section = node?["section"]?.GetValue<string>() ?? string.Empty;
                        _onOpenWindow?.Invoke(section);
                        break;
                    }

                    case "openFile":
                    {
                        // The callback runs only for a non-empty path.
                        var path = node?["path"]?.GetValue<string>() ?? string.Empty;
                        if (_onOpenFile is not null && path.Length > 0)
                            await _onOpenFile(path);
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Pipe client handler error");
        }
        finally
        {
            // Only dispose one-shot connections — long-lived sinks are kept alive by design
            if (!isSink)
            {
                // One-shot connections are closed here whether handling succeeded or threw. Errors
                // during disposal are ignored.
                try { await server.DisposeAsync(); } catch { }
            }
        }
    }

    private async Task HandleCredentialsRequestAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // The same fallback is used when no provider is registered and when the provider returns
        // null.
        var credsJson = _credentialsProvider?.Invoke() ?? "{\"type\":\"connection_response\",\"connected\":false}";
        await SendRawAsync(server, credsJson, ct);
    }

    private static Task SendRawAsync(System.IO.Stream stream, string json, CancellationToken ct)
    {
        // The frame length is counted in UTF-8 bytes, not characters, so a two-byte character such
        // as é adds 2 to the header value.
        var bytes = Encoding.UTF8.GetBytes(json);
        return SendBytesAsync(stream, bytes, ct);
    }

    /// <summary>
    /// JSON-escape a value before it is interpolated into a hand-built pipe
    /// message. The native host runs JSON.parse on these frames, so a raw "
    /// or \ in a Record/Window title, app name, path, or auth URL would break
    /// that parse and desync the stream. Returns the quoted, escaped literal;
    /// callers embed the result without adding their own quotes.
    /// </summary>
    private static string JQ(string? s) =>
        s is null ? "null" : "\"" + System.Text.Json.JsonEncodedText.Encode(s) + "\"";

    /// <summary>
    /// Writes a four-byte little-endian length and then the body. {"type":"x"} is 12 bytes, so its
    /// header is 0C 00 00 00. ReceiveAsync reads frames in the same layout.
    /// </summary>
    private static async Task SendBytesAsync(System.IO.Stream stream, byte[] bytes, CancellationToken ct)
    {
        var len = bytes.Length;
        var header = new byte[]
        {
            (byte)(len       & 0xFF),
            (byte)((len >> 8)  & 0xFF),
            (byte)((len >> 16) & 0xFF),
            (byte)((len >> 24) & 0xFF)
        };
        await stream.WriteAsync(header.AsMemory(), ct);
        await stream.WriteAsync(bytes.AsMemory(), ct);
        // Flushes after the body so the reader can take the whole frame without waiting for more
        // data.
        await stream.FlushAsync(ct);
    }

    private static async Task<string?> ReceiveAsync(System.IO.Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        // A short read means the stream closed before a full header arrived, and the method
        // returns null instead of throwing.
        if (await stream.ReadExactAsync(lenBuf, ct) < 4) return null;
        var n = lenBuf[0] | (lenBuf[1] << 8) | (lenBuf[2] << 16) | (lenBuf[3] << 24);
        // Accepts bodies from 1 byte to 8 MiB (8,388,608 bytes). A header with the top bit set
        // decodes as a negative int and is also rejected.
        if (n is < 1 or > 8 * 1024 * 1024) return null;
        var body = new byte[n];
        // A body shorter than the declared length means the writer went away partway through; the
        // method returns null.
        if (await stream.ReadExactAsync(body, ct) < n) return null;
        return Encoding.UTF8.GetString(body);
    }

    private static uint GetSessionId()
    {
        // The session id is part of the pipe name. If it cannot be read, 0 is used.
        try { return (uint)Process.GetCurrentProcess().SessionId; }
        catch { return 0; }
    }

    public void Dispose()
    {
        // Cancelling first stops the accept loop and ends pending reads in client handlers before
        // the sinks are disposed.
        _cts.Cancel();
        _cts.Dispose();
        lock (_sinkLock)
        {
            foreach (var s in _eventSinks)
                try { s.Dispose(); } catch { }
            _eventSinks.Clear();
        }
    }
}
