/*
 * Carries length-prefixed UTF-8 JSON frames over a per-session named pipe between a GUI process
 * and other local processes, and one class plays both roles. StartListening runs a server loop
 * that accepts each connection, reads one frame and routes it by its "type" field to the handler
 * set through the On... setters. The Send and Request methods each open a short-lived client
 * connection, write one frame and, for queries, read one reply. A client frame of type
 * subscribeEvents turns its server connection into a persistent sink: Push methods broadcast to
 * every sink, and StartEventStreamAsync is the client side that holds such a connection and
 * dispatches each event to handlers registered with Subscribe. Sinks are shared between handler
 * and pusher threads under _sinkLock, and writes to them are serialised by _pushGate.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace MelbeNor.Ipc;

/// <summary>
/// Disposing cancels the listener token and closes every registered sink. The static send methods
/// need neither an instance nor a running listener.
/// </summary>
internal sealed class GuiNmBridge : IDisposable
{
    private readonly ILogger<GuiNmBridge> _logger;

    /// <summary>
    /// Asks the OS which process owns the server end of a connected pipe; used only to grant that
    /// process foreground rights.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>
    /// Grants the given process permission to set the foreground window; called from
    /// AllowGuiToTakeForeground once a connection exists.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(uint processId);

    /// <summary>
    /// Recomputed on each access from the current process's session id, so processes in the same
    /// logon session reach the same pipe while other sessions get a different name. If the session
    /// cannot be read, the suffix is 0.
    /// </summary>
    private static string PipeName => $"MelbeNor.{GetSessionId()}";

    /// <summary>
    /// Cancelled by Dispose; its token stops ListenLoopAsync and is passed to each client handler
    /// started from that loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _listenerTask;

    // Tour live events (tourStepCaptured, tourStart, tourSaved) are streamed to
    // the GUI.  Each StartEventStreamAsync call opens one persistent pipe;
    // incoming events are dispatched here.
    // Pipe-path state
    private Func<string, string?, Task>? _onTourStart;         // (sessionId, odooTabUrl)
    private Func<Task>?      _onTourStop;
    private Func<Task>?      _onTourCancel;
    private Action<bool>?    _onTourPauseState;       // (isPaused)
    private Action?          _onTimerChanged;
    private Func<Dictionary<string, string>, Task>? _onTourSaved;        // (JSON fields)
    private Func<string, Task>? _onTourExportReady;   // (payload)
    private Func<string, string, Task>? _onTourPushReady; // (pushId, path)
    /// <summary>
    /// Receives the tour_id from a focusTourComposer frame, or null when the frame carries none.
    /// </summary>
    private Action<int?>?    _onFocusTourComposer;     // optional tour_id (preferred) or positional
    /// <summary>
    /// When unset, credential requests are still answered, with a fixed not-connected object built
    /// in HandleCredentialsRequestAsync.
    /// </summary>
    private Func<string>?    _credentialsProvider;
    private Func<string, Task>? _onAuthCallback;
    private Func<Task>?      _onCaptureRegion;
    private Action<string> _onOpenWindow;
    private Action<string>   _onConnect;
    private Func<bool>?      _onQueryComposerState;  // returns whether composer is open
    private Func<string, Task>? _onOpenFile;
    private Action<string>?  _onStartDictation;       // (lang, e.g. "en-US")
    private Action?          _onStopDictation;
    private Action<string>?  _onExtensionAlive;        // (origin)
    private Action?          _onAuthRejected;

    // ------------------------------------------------------------------
    // Event subscriptions, separate from the typed On(...) setters above.
    // ------------------------------------------------------------------
    private readonly Dictionary<string, Func<Dictionary<string, string>, Task>> _subscriptions = new();

    // Persistent event-stream sinks: any client that opened a connection with
    // `{"type": "subscribeEvents"}` and is still alive is registered here.
    // Pushed events are broadcast to every entry.  Broken pipes get evicted
    // on the next send.  Access is guarded by _sinkLock because dispatch and
    // event-push happen on different threads.
    private readonly List<NamedPipeServerStream> _eventSinks = new();
    /// <summary>
    /// Guards _eventSinks only; it is held just for list changes and snapshots, never across a pipe
    /// write.
    /// </summary>
    private readonly object _sinkLock = new();
    // Serialises frame writes so that concurrent pushes never interleave a
    // length header and body on the same sink.
    private readonly SemaphoreSlim _pushGate = new(1, 1);

    public GuiNmBridge(ILogger<GuiNmBridge> logger)
    {
        _logger = logger;
    }

    internal void StartListening()
    {
        // Does not block: the accept loop runs on the thread pool until Dispose cancels _cts.
        _listenerTask = Task.Run(() => ListenLoopAsync(_cts.Token));
    }

    /// <summary>Register a handler fired by name when an event with
    /// `{"type": name}` arrives over the event stream.  The handler runs on
    /// the thread that owns the stream-read loop — callers needing to touch
    /// UI state should marshal themselves to the dispatcher.  Calling
    /// Subscribe twice with the same name replaces the first.</summary>
    internal void Subscribe(string eventName, Func<Task> handler)
    {
        // Wraps the parameterless handler so both overloads share one dictionary and DispatchEvent
        // has a single call shape; the field dictionary is discarded.
        _subscriptions[eventName] = _ => handler();
    }

    /// <summary>Register a handler fired by name when an event with
    /// `{"type": name}` arrives over the event stream.  The handler receives
    /// every key of the event other than <c>type</c>; non-string values
    /// arrive as their JSON text.</summary>
    internal void Subscribe(string eventName, Func<Dictionary<string, string>, Task> handler)
    {
        // Both overloads write the same key, so replacing a handler works across overloads as
        // well.
        _subscriptions[eventName] = handler;
    }

    /// <summary>
    /// Each setter replaces any earlier handler. A frame whose handler is unset is read and dropped
    /// without reply, except queryComposerState and requestCredentials, which still answer.
    /// </summary>
    internal void OnTourStart(Func<string, string?, Task> h) => _onTourStart = h;
    internal void OnTourStop(Func<Task> h) => _onTourStop = h;
    internal void OnTourCancel(Func<Task> h) => _onTourCancel = h;
    internal void OnTourPauseState(Action<bool> h) => _onTourPauseState = h;
    internal void OnTimerChanged(Action h) => _onTimerChanged = h;
    internal void OnTourSaved(Func<Dictionary<string, string>, Task> h) => _onTourSaved = h;
    internal void OnTourExportReady(Func<string, Task> h) => _onTourExportReady = h;
    internal void OnTourPushReady(Func<string, string, Task> h) => _onTourPushReady = h;
    internal void OnFocusTourComposer(Action<int?> h) => _onFocusTourComposer = h;
    internal void OnRequestCredentials(Func<string> provider) => _credentialsProvider = provider;
    internal void OnAuthCallback(Func<string, Task> handler) => _onAuthCallback = handler;
    internal void OnCaptureRegion(Func<Task> handler) => _onCaptureRegion = handler;
    internal void OnOpenWindow(Action<string> handler) => _onOpenWindow = handler;
    internal void OnConnect(Action<string> handler) => _onConnect = handler;
    internal void OnOpenFile(Func<string, Task> handler) => _onOpenFile = handler;
    internal void OnQueryComposerState(Func<bool> h) => _onQueryComposerState = h;
    internal void OnStartDictation(Action<string> h) => _onStartDictation = h;
    internal void OnStopDictation(Action h) => _onStopDictation = h;
    internal void OnExtensionAlive(Action<string> h) => _onExtensionAlive = h;
    internal void OnAuthRejected(Action h) => _onAuthRejected = h;

    /// <summary>
    /// Fixed-text events go to whatever sinks are registered at call time, and the task completes
    /// normally even when there are none.
    /// </summary>
    internal Task PushTourStartAsync() => PushEventAsync(@"{""type"":""tourStart""}");
    internal Task PushTourStopAsync() => PushEventAsync(@"{""type"":""tourStop""}");
    internal Task PushTourTogglePauseAsync() => PushEventAsync(@"{""type"":""tourTogglePause""}");
    internal Task PushTourCancelAsync() => PushEventAsync(@"{""type"":""tourCancel""}");
    internal Task PushTimerChangedAsync() => PushEventAsync(@"{""type"":""timerChangedByApp""}");
    /// <summary>
    /// Push a single captured step to any subscribed GUI event sinks.  These
    /// are the clients that subscribed through <see cref="StartEventStreamAsync"/>
    /// or sent <c>{"type": "subscribeEvents"}</c>.
    /// </summary>
    internal Task PushTourStepCapturedAsync(string sessionId, string stepJson)
        => PushEventAsync($"{{\"type\":\"tourStepCaptured\",\"session_id\":{JQ(sessionId)},\"step\":{stepJson}}}");

    /// <summary>
    /// The count is taken under the lock, but a sink counted here may be evicted by the next
    /// failing push, so the answer can be stale by the time it is used.
    /// </summary>
    internal bool HasEventSinks { get { lock (_sinkLock) return _eventSinks.Count > 0; } }
    /// <summary>Tells subscribed event sinks that a tour was saved.</summary>
    internal Task PushTourSavedAsync(int tourId, string tourName)
        => PushEventAsync($"{{\"type\":\"tourSaved\",\"tour_id\":{tourId},\"tour_name\":{JQ(tourName)}}}");

    // ------------------------------------------------------------------
    // Dictation bridge.  State changes and results are pushed to every
    // subscribed GUI event sink.
    // ------------------------------------------------------------------
    internal Task PushDictationStartedAsync()
        => PushEventAsync(@"{""type"":""dictationStarted""}");
    /// <summary>
    /// is_final is written as a bare JSON true or false, not as a string.
    /// </summary>
    internal Task PushDictationResultAsync(string text, bool isFinal)
        => PushEventAsync($"{{\"type\":\"dictationResult\",\"text\":{JQ(text)},\"is_final\":{(isFinal ? "true" : "false")}}}");
    internal Task PushDictationErrorAsync(string code)
        => PushEventAsync($"{{\"type\":\"dictationError\",\"error\":{JQ(code)}}}");
    /// <summary>Live mic energy [0..1], pushed to the event sinks while
    /// listening.</summary>
    internal Task PushDictationLevelAsync(double level)
        => PushEventAsync($"{{\"type\":\"dictationLevel\",\"level\":{level.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}");

    /// <summary>Tells the event sinks that the backend connection was
    /// lost.</summary>
    internal Task PushDisconnectAsync()
        => PushEventAsync(@"{""type"":""disconnect""}");

    /// <summary>
    /// Broadcasts one frame to each sink in turn and completes after all have been tried. A failed
    /// write evicts and disposes only that sink; the others still receive the frame.
    /// </summary>
    private async Task PushEventAsync(string json)
    {
        // Snapshot the sink list under lock so broadcasting does not block
        // the dispatch thread or block other broadcasters.
        List<NamedPipeServerStream> sinks;
        lock (_sinkLock) { sinks = _eventSinks.ToList(); }

        // Counts successful writes for the debug log only.
        var delivered = 0;
        foreach (var sink in sinks)
        {
            try
            {
                // The gate is taken per sink, not per broadcast, so two concurrent pushes may
                // interleave whole frames on a sink but never split a header from its body.
                await _pushGate.WaitAsync();
                // No token is passed, so a push is never abandoned partway through a frame.
                try { await SendRawAsync(sink, json, CancellationToken.None); }
                finally { _pushGate.Release(); }
                delivered++;
            }
            catch
            {
                // Broken pipe — drop it from the sink list so future pushes
                // don't waste cycles.
                lock (_sinkLock) { _eventSinks.Remove(sink); }
                // Disposal errors are swallowed because the pipe is already unusable.
                try { sink.Dispose(); } catch { }
            }
        }
        // Logs at most the first 80 characters of the frame; a 200-character step event shows only
        // its first 80.
        _logger.LogDebug("PushEvent delivered to {N}/{Total} sink(s): {Json}",
            delivered, sinks.Count, json.Length > 80 ? json[..80] : json);
    }

    // ------------------------------------------------------------------
    // Event stream client.  Keeps one persistent connection to the GUI
    // process and dispatches every received event into the matching
    // subscription handler.  The handshake is a single subscribeEvents
    // frame.
    // ------------------------------------------------------------------
    internal async Task StartEventStreamAsync(CancellationToken ct)
    {
        // Reconnects until ct is cancelled. Each pass connects, sends the handshake and reads
        // until the stream ends, then waits 1.5 seconds before trying again.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // CurrentUserOnly limits the connection to a server run by the same user. The
                // using disposes the client at the end of each attempt.
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Gives up after 2000 ms if no server instance is free. The resulting timeout
                // lands in the generic catch and leads to a retry.
                await client.ConnectAsync(2000, ct);
                // This handshake makes the server's HandleClientAsync add the connection to its
                // sink list and keep it open.
                await SendRawAsync(client, @"{""type"":""subscribeEvents""}", ct);

                // Read events until the stream closes.
                while (!ct.IsCancellationRequested)
                {
                    var json = await ReceiveAsync(client, ct);
                    // null covers end of stream, a short read, a zero length and an oversize
                    // length; each ends this connection and leads to reconnection.
                    if (json == null) break; // stream closed
                    DispatchEvent(json);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogDebug(ex, "event stream disconnected — retrying"); }

            // Any exception from the delay, including cancellation, ends the loop.
            try { await Task.Delay(1500, ct); } catch { break; }
        }
    }

    /// <summary>
    /// Parses one event frame, looks up its subscriber by type and hands it the remaining top-level
    /// fields. Unknown or typeless events are ignored.
    /// </summary>
    private void DispatchEvent(string json)
    {
        try
        {
            var root = JsonNode.Parse(json);
            // GetValue<string> throws when type is not a JSON string; the catch below then logs
            // the frame and drops it.
            var type = root?["type"]?.GetValue<string>() ?? string.Empty;
            if (string.IsNullOrEmpty(type) || !_subscriptions.TryGetValue(type, out var handler))
                return;

            // For example, {"type":"x","n":5,"o":{"a":1}} gives n = "5" and o as its JSON text,
            // while keys whose value is JSON null are skipped.
            var fields = new Dictionary<string, string>();
            if (root is JsonObject obj)
                foreach (var kv in obj)
                    if (kv.Key != "type" && kv.Value is not null)
                        fields[kv.Key] = kv.Value.ToString();

            // Fire-and-forget: a slow handler must not block the stream read
            // loop.
            _ = handler(fields);
        }
        catch (Exception ex)
        {
            // Malformed JSON is logged at debug level, and the stream read loop carries on with
            // the next frame.
            _logger.LogDebug(ex, "event dispatch failed");
        }
    }

    /// <summary>
    /// Asks the GUI over a one-shot connection whether its composer is open. Every failure, timeout
    /// or missing reply yields false, so false does not distinguish closed from unreachable.
    /// </summary>
    internal async Task<bool> RequestComposerStateAsync(TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // One timeout covers connect, send and reply together; with 2 seconds, a connect
            // taking 1.5 seconds leaves 0.5 seconds for the rest.
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token);
            await SendRawAsync(client, @"{""type"":""queryComposerState""}", cts.Token);
            var json = await ReceiveAsync(client, cts.Token);
            if (json == null) return false;
            // The reply is the bare {"is_open":...} object written by the queryComposerState case
            // of HandleClientAsync.
            return JsonNode.Parse(json)?["is_open"]?.GetValue<bool>() ?? false;
        }
        catch { return false; }
    }

    /// <summary>
    /// No reply is read, and failures are only logged at debug level.
    /// </summary>
    internal async Task SendStartDictationAsync(string lang)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000);
            await SendRawAsync(client, $"{{\"type\":\"startDictation\",\"lang\":{JQ(lang)}}}", CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "SendStartDictation failed"); }
    }

    internal async Task SendStopDictationAsync()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000);
            await SendRawAsync(client, @"{""type"":""stopDictation""}", CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "SendStopDictation failed"); }
    }

    /// <summary>
    /// Returns the raw reply text without parsing it: whatever the GUI's credentials provider
    /// produced, or the fixed not-connected object. Returns null on timeout, failure or an empty
    /// stream.
    /// </summary>
    internal async Task<string?> RequestCredentialsAsync(TimeSpan timeout)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(cts.Token);
            await SendRawAsync(client, @"{""type"":""requestCredentials""}", cts.Token);
            return await ReceiveAsync(client, cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "requestCredentials: GUI process not available");
            return null;
        }
    }

    /// <summary>
    /// payloadJson is sent as a JSON string value rather than embedded, so the receiving case reads
    /// it back with GetValue&lt;string&gt;.
    /// </summary>
    internal async Task SendTourExportReadyAsync(string payloadJson, CancellationToken ct)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000, ct);
            await SendRawAsync(client, $"{{\"type\":\"tourExportReady\",\"payload\":{JQ(payloadJson)}}}", ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to send tourExportReady to GUI"); }
    }

    // Hand the GUI the path to push, keyed by pushId.
    internal async Task SendTourPushReadyAsync(string pushId, string path, CancellationToken ct)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000, ct);
            await SendRawAsync(client,
                $"{{\"type\":\"tourPushReady\",\"pushId\":{JQ(pushId)},\"path\":{JQ(path)}}}", ct);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to send tourPushReady to GUI"); }
    }

    /// <summary>
    /// Returns at once. The connect and send run on the thread pool, so the caller cannot learn
    /// whether the GUI received the frame.
    /// </summary>
    internal void SendFocusTourComposer(int? tourId)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                // Waits only 1000 ms for a connection, shorter than the 2000 ms used by the other
                // one-way senders.
                await client.ConnectAsync(1000);
                // Include tour_id when known so the composer switches straight to that tour.
                var envelope = tourId is null
                    ? @"{""type"":""focusTourComposer""}"
                    : $@"{{""type"":""focusTourComposer"",""tour_id"":{tourId.Value}}}";
                await SendRawAsync(client, envelope, CancellationToken.None);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "SendFocusTourComposer failed"); }
        });
    }

    /// <summary>Forward an extension-alive notice, with its origin, to the GUI.</summary>
    internal Task SendExtensionAliveAsync(string origin)
        => SendSimpleAsync($@"{{""type"":""extensionAlive"",""origin"":{JQ(origin)}}}");

    /// <summary>Tell the GUI the backend says our credentials are stale.</summary>
    internal Task SendAuthRejectedAsync()
        => SendSimpleAsync(@"{""type"":""authRejected""}");

    /// <summary>
    /// Unlike SendSimpleAsync, failures here are logged as warnings. A null tab URL is sent as JSON
    /// null, and the receiver passes it on as null.
    /// </summary>
    internal async Task SendStartTourRecordingAsync(string sessionId, string odooTabUrl)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000);
            await SendRawAsync(client, $@"{{""type"":""startTourRecording"",""session_id"":{JQ(sessionId)},""odoo_tab_url"":{JQ(odooTabUrl)}}}", CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "SendStartTourRecording failed"); }
    }

    internal Task SendStopTourRecordingAsync()    => SendSimpleAsync(@"{""type"":""stopTourRecording""}");
    internal Task SendCancelTourRecordingAsync()  => SendSimpleAsync(@"{""type"":""cancelTourRecording""}");
    /// <summary>
    /// paused is written as a JSON literal so the receiver's GetValue&lt;bool&gt; succeeds; a frame
    /// with no paused key would be read as false.
    /// </summary>
    internal Task SendTourPauseStateAsync(bool paused) => SendSimpleAsync(@"{""type"":""tourPauseState"",""paused"":" + (paused ? "true" : "false") + "}");
    internal Task SendTimerChangedAsync()         => SendSimpleAsync(@"{""type"":""timerChanged""}");

    /// <summary>
    /// Shared one-way sender: connect within 2 seconds, write one frame, close. Failures are logged
    /// at debug level together with the frame text.
    /// </summary>
    private async Task SendSimpleAsync(string json)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(2000);
            await SendRawAsync(client, json, CancellationToken.None);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "pipe send failed: {Json}", json); }
    }

    /// <summary>
    /// Static, so no bridge instance or listener is needed. Connect and send share one 5-second
    /// limit, and failure goes to the static Serilog logger because there is no instance logger.
    /// </summary>
    internal static async Task SendAuthCallbackAsync(string callbackUrl)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            // Runs after connecting, because the server's process id is only available on a
            // connected pipe. It also runs before sending, so the GUI already holds the permission
            // when it handles the frame.
            AllowGuiToTakeForeground(client);
            var request = $@"{{""type"":""authCallback"",""url"":{JQ(callbackUrl)}}}";
            await SendRawAsync(client, request, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Auth callback pipe failed — MelbeNor GUI process is not running");
        }
    }

    /// <summary>Sends a capture-region pipe frame to the GUI.</summary>
    internal static async Task SendCaptureRegionAsync()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            AllowGuiToTakeForeground(client);
            await SendRawAsync(client, @"{""type"":""captureRegion""}", cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Capture-region pipe failed — MelbeNor GUI process is not running");
        }
    }

    internal static async Task SendOpenFileAsync(string filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            AllowGuiToTakeForeground(client);
            // JQ escapes the path, so backslashes survive the trip: C:\a is sent as "C:\\a".
            var request = @"{""type"":""openFile"",""path"":" + JQ(filePath) + @"}";
            await SendRawAsync(client, request, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Open-file pipe failed — MelbeNor GUI process is not running");
        }
    }

    /// <summary>Sends a connect pipe frame carrying a server URL to the GUI.</summary>
    internal static async Task SendConnectAsync(string link)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            AllowGuiToTakeForeground(client);
            var request = @"{""type"":""connect"",""url"":" + JQ(link) + @"}";
            await SendRawAsync(client, request, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Connect pipe failed — MelbeNor GUI process is not running");
        }
    }

    internal static async Task SendOpenWindowAsync(string section)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(cts.Token);
            AllowGuiToTakeForeground(client);
            var json = @"{""type"":""openWindow"",""section"":" + JQ(section) + @"}";
            await SendRawAsync(client, json, cts.Token);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Open-window pipe failed — MelbeNor GUI process is not running");
        }
    }

    /// <summary>
    /// Best effort: a false return from either call is ignored, and the frame is sent regardless.
    /// </summary>
    private static void AllowGuiToTakeForeground(NamedPipeClientStream client)
    {
        // User-initiated hand-off: let the GUI process take the foreground.
        try
        {
            if (GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverPid))
                AllowSetForegroundWindow(serverPid);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No window manager to ask (not Windows); the frame is still sent.
        }
    }

    // ------------------------------------------------------------------
    // Server
    // ------------------------------------------------------------------
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // Holds the instance created in the previous pass, so one instance is always waiting for
        // the next client.
        NamedPipeServerStream? next = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new server instance is created for each connection, with
                // MaxAllowedServerInstances, so several clients and long-lived event sinks can be
                // connected at the same time. The next instance is made before this one connects,
                // so the pipe never closes between two connections and drops a waiting client.
                var server = next ?? NewServer();
                next = NewServer();
                try { await server.WaitForConnectionAsync(ct); }
                catch { server.Dispose(); throw; }   // a listener stopped while waiting must not keep the pipe
                // Each connection is handled on its own task, so the loop can accept the next
                // client immediately. The handler owns server and disposes it unless the
                // connection becomes an event sink.
                _ = Task.Run(() => HandleClientAsync(server, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // The half-second pause keeps a repeating error, such as a failure to create an
                // instance, from spinning the loop.
                _logger.LogWarning(ex, "Pipe listener error");
                await Task.Delay(500, ct);
            }
        }
        // Disposes the spare instance from the last pass, which never got a client.
        next?.Dispose();
    }

    /// <summary>
    /// Every instance shares the same name, byte mode and current-user-only access, with the
    /// instance limit set to the most the OS allows.
    /// </summary>
    private static NamedPipeServerStream NewServer()
        => new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>
    /// Reads exactly one frame and acts on its type. Request types reply on the same connection,
    /// subscribeEvents keeps the connection, and all other types are one-way.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Keep the stream open if the client sent subscribeEvents; it is then
        // owned by the sink list and disposed from there.
        var keepAlive = false;
        try
        {
            var json = await ReceiveAsync(server, ct);
            // A client that closes without sending a full frame is dropped silently.
            if (json == null) { return; }

            var root = JsonNode.Parse(json);
            var type = root?["type"]?.GetValue<string>() ?? string.Empty;

            // Unknown types match no case, and the connection is closed without a reply. In the
            // cases below root is non-null, since a null root leaves type empty and matches none.
            switch (type)
            {
                case "subscribeEvents":
                    // First frame from StartEventStreamAsync — register so
                    // the next PushEventAsync broadcasts to this stream.
                    lock (_sinkLock) { _eventSinks.Add(server); }
                    // From here on the sink list owns server; Dispose or a failing push closes it.
                    keepAlive = true;
                    break;

                case "queryComposerState":
                    {
                        // With no handler set, the answer is false.
                        var isOpen = _onQueryComposerState?.Invoke() ?? false;
                        await SendRawAsync(server, $@"{{""is_open"":{(isOpen ? "true" : "false")}}}", ct);
                        break;
                    }
                case "requestCredentials":
                    await HandleCredentialsRequestAsync(server, ct);
                    break;

                case "tourExportReady":
                    {
                        var payload = root!["payload"]?.GetValue<string>() ?? string.Empty;
                        if (_onTourExportReady is not null)
                            await _onTourExportReady(payload);
                        break;
                    }

                case "tourPushReady":
                    {
                        var path = root!["path"]?.GetValue<string>() ?? string.Empty;
                        var pushId = root!["pushId"]?.GetValue<string>() ?? string.Empty;
                        // Frames with an empty or missing path are ignored, but an empty pushId is
                        // still passed on.
                        if (_onTourPushReady is not null && path.Length > 0)
                            await _onTourPushReady(pushId, path);
                        break;
                    }

                case "focusTourComposer":
                    {
                        // tour_id optional: when present the composer switches to that tour;
                        // otherwise positional focus.
                        var tourId = root?["tour_id"]?.GetValue<int?>();
                        _onFocusTourComposer?.Invoke(tourId);
                        break;
                    }

                case "startTourRecording":
                    if (_onTourStart is not null)
                        await _onTourStart(root!["session_id"]?.GetValue<string>() ?? string.Empty, root!["odoo_tab_url"]?.GetValue<string>());
                    break;

                case "stopTourRecording":
                    if (_onTourStop is not null) await _onTourStop();
                    break;

                case "cancelTourRecording":
                    if (_onTourCancel is not null) await _onTourCancel();
                    break;

                case "tourPauseState":
                    _onTourPauseState?.Invoke(root!["paused"]?.GetValue<bool>() ?? false);
                    break;

                case "timerChanged":
                    _onTimerChanged?.Invoke();
                    break;

                case "authCallback":
                    var authUrl = root!["url"]?.GetValue<string>() ?? string.Empty;
                    if (_onAuthCallback is not null) await _onAuthCallback(authUrl);
                    break;

                case "captureRegion":
                    if (_onCaptureRegion is not null) await _onCaptureRegion();
                    break;

                case "openWindow":
                    _onOpenWindow?.Invoke(root!["section"]?.GetValue<string>() ?? string.Empty);
                    break;

                case "connect":
                    _onConnect?.Invoke(root!["url"]?.GetValue<string>() ?? string.Empty);
                    break;

                case "openFile":
                    {
                        var filePath = root!["path"]?.GetValue<string>() ?? string.Empty;
                        if (_onOpenFile is not null && filePath.Length > 0) await _onOpenFile(filePath);
                        break;
                    }

                case "startDictation":
                    {
                        // Defaults to en-US when lang is missing or null.
                        var lang = root!["lang"]?.GetValue<string>() ?? "en-US";
                        _onStartDictation?.Invoke(lang);
                        break;
                    }

                case "stopDictation":
                    _onStopDictation?.Invoke();
                    break;

                case "extensionAlive":
                    {
                        // Browser extension reported it is alive.
                        var origin = root!["origin"]?.GetValue<string>();
                        _onExtensionAlive?.Invoke(origin!);
                        break;
                    }

                case "authRejected":
                    // Backend says our token is stale — GUI must stop reusing it.
                    _onAuthRejected?.Invoke();
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Pipe client handler error");
        }
        finally
        {
            // A sink must outlive this method, so only non-sink connections are disposed here; for
            // one-way clients this is what closes the connection.
            if (!keepAlive)
            {
                try { await server.DisposeAsync(); } catch { }
            }
        }
    }

    private async Task HandleCredentialsRequestAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // The provider's string is sent verbatim as the reply frame, unparsed, and
        // RequestCredentialsAsync returns it unparsed as well.
        var response = _credentialsProvider?.Invoke()
            ?? @"{""type"":""connection_response"",""connected"":false}";
        await SendRawAsync(server, response, ct);
    }

    // ------------------------------------------------------------------
    // Wire helpers
    // ------------------------------------------------------------------
    private static Task SendRawAsync(Stream stream, string json, CancellationToken ct)
        => SendBytesAsync(stream, Encoding.UTF8.GetBytes(json), ct);

    private static string JQ(string? s) =>
        s is null ? "null" : "\"" + JsonEncodedText.Encode(s).ToString() + "\"";

    /// <summary>
    /// Writes a 4-byte little-endian length, then the body, then flushes. A 300-byte body gets the
    /// header bytes 0x2C 0x01 0x00 0x00.
    /// </summary>
    private static async Task SendBytesAsync(Stream stream, byte[] bytes, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        var len = (uint)bytes.Length;
        lenBuf[0] = (byte)len; lenBuf[1] = (byte)(len >> 8); lenBuf[2] = (byte)(len >> 16); lenBuf[3] = (byte)(len >> 24);
        await stream.WriteAsync(lenBuf, ct);
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Inverse of SendBytesAsync. It checks the byte counts returned by ReadExactAsync and returns
    /// null, rather than throwing, when the stream ends early or the length is zero or above
    /// 8,388,608; callers treat null as the end of the connection.
    /// </summary>
    private static async Task<string?> ReceiveAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        var read = await stream.ReadExactAsync(lenBuf, ct);
        if (read < 4) return null;
        // Reassembles the header in the order it was written, so 0x2C 0x01 0x00 0x00 gives 300.
        var len = (uint)(lenBuf[0] | lenBuf[1] << 8 | lenBuf[2] << 16 | lenBuf[3] << 24);
        if (len == 0 || len > 8_388_608) return null;
        var body = new byte[len];
        var bodyRead = await stream.ReadExactAsync(body, ct);
        if (bodyRead < (int)len) return null;
        return Encoding.UTF8.GetString(body);
    }

    /// <summary>
    /// Supplies the pipe-name suffix. If the process session cannot be read, it falls back to 0.
    /// </summary>
    private static uint GetSessionId()
    {
        try { return (uint)Process.GetCurrentProcess().SessionId; }
        catch { return 0; }
    }

    /// <summary>
    /// Cancels first, so the listener and its handlers stop, then closes every sink under the lock.
    /// A push already holding a snapshot may still write to a closed sink, and its catch handles
    /// that.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
        lock (_sinkLock)
        {
            foreach (var s in _eventSinks)
            {
                try { s.Dispose(); } catch { }
            }
            _eventSinks.Clear();
        }
    }
}
