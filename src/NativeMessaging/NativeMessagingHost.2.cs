using System.Buffers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MelbeNor.Capture;
using MelbeNor.Core;
using MelbeNor.Ipc;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.Recording;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// Implements the Chrome Native Messaging protocol.
///
/// Wire format (per Chrome spec):
///   [4 bytes] UInt32 LE — byte length of the following JSON UTF-8 string
///   [N bytes] UTF-8 JSON
///
/// Chrome spawns this process with positional args, one of which is the calling
/// extension's origin (chrome-extension://ORIGIN/). The origin is only used to
/// report extension presence to the GUI.
///
/// Streams: stdin is the read channel, stdout is the write channel.
/// No other code in this process may write to Console.Out once the host starts,
/// because that would corrupt the binary message framing.
/// </summary>
internal sealed class NativeMessagingHost
{
    private const int MaxMessageSize = 16 * 1024 * 1024; // 16 MB

    private readonly IScreenCaptureManager _capture;
    private readonly IActivityMonitor _activity;
    private readonly ICredentialStore _credentials;
    private readonly ISettingsStore _settings;
    private readonly IOdooApiClient _api;
    private readonly ILogger<NativeMessagingHost> _logger;
    private Stream? _stdout;   // set at start of RunAsync; written only via RespondAsync
    private CancellationTokenSource? _dictationStartCts;
    private OdooBusClient? _bus;
    private OdooBusClient Bus => _bus ??= new OdooBusClient(_settings, _logger, EmitBusEventAsync);
    private CancellationToken _hostCt;

    // In-process tour recording. The coordinator owns the session when it is set.
    internal TourRecorderCoordinator? TourRecorder { get; set; }

    // Cross-process bridge to/from the GUI process. The NM host (this class) lives in the
    // extension-spawned subprocess; requests that need the GUI are relayed through this bridge.
    internal GuiNmBridge? Bridge { get; set; }

    // pushId → push directory created at tour_record_begin.
    // pushId → set of shotIds already written to disk in this push.
    private readonly Dictionary<string, string> _activePushDirs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _writtenShots = new(StringComparer.Ordinal);
    private readonly object _pushLock = new();

    // Serialises concurrent writes to stdout. Background responses and the main loop
    // must not interleave or the NM pipe is corrupted.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public NativeMessagingHost(
        IScreenCaptureManager capture,
        IActivityMonitor activity,
        ICredentialStore credentials,
        ISettingsStore settings,
        IOdooApiClient api,
        ILogger<NativeMessagingHost> logger)
    {
        _capture = capture;
        _activity = activity;
        _credentials = credentials;
        _settings = settings;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Root directory for incoming tour pushes. Overridable via CALDAFEN_TOURS_ROOT.
    /// </summary>
    private static string IncomingDir =>
        Path.Combine(
            Environment.GetEnvironmentVariable("CALDAFEN_TOURS_ROOT") ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelbeNor", "tours"),
            "incoming");

    internal async Task RunAsync(CancellationToken ct)
    {
        _logger.LogInformation("Native messaging host started");
        _hostCt = ct;

        await using var stdin = Console.OpenStandardInput();
        await using var stdout = Console.OpenStandardOutput();
        _stdout = stdout;

        // When the GUI asks for a tour start, push the request to the extension via stdout.
        Bridge?.Subscribe("tourStart", async () =>
        {
            _logger.LogInformation("Relaying tourStart → request_odoo_tour_start to extension");
            await RespondAsync("{\"type\":\"request_odoo_tour_start\"}", ct);
        });

        // GUI wants Chrome to stop recording (Stop button pressed).
        Bridge?.Subscribe("tourStop", async () =>
        {
            await RespondAsync("{\"type\":\"request_odoo_tour_stop\"}", ct);
        });

        // GUI broadcast: the active timer changed. Push to the extension.
        Bridge?.Subscribe("timerChangedByApp", async () =>
        {
            await RespondAsync("{\"type\":\"timer_changed\"}", ct);
        });

        // GUI wants Chrome to toggle pause on the recording.
        Bridge?.Subscribe("tourTogglePause", async () =>
        {
            await RespondAsync("{\"type\":\"request_odoo_tour_toggle_pause\"}", ct);
        });

        // Discard the in-progress recording without saving.
        Bridge?.Subscribe("tourCancel", async () =>
        {
            _logger.LogInformation("Relaying tourCancel → request_odoo_tour_cancel to extension");
            await RespondAsync("{\"type\":\"request_odoo_tour_cancel\"}", ct);
        });

        // Relay step/save events FROM the GUI process back down to the extension.
        Bridge?.Subscribe("tourStepCaptured", args =>
        {
            var sessionId = args.GetValueOrDefault("session_id", "");
            var stepJson = args.GetValueOrDefault("step", "{}");
            // The step value is spliced in as raw JSON, not quoted, so the bridge must supply a
            // valid JSON object. The "{}" default keeps the frame parseable when the value is
            // absent.
            var json = $"{{\"type\":\"tour_step_captured\",\"session_id\":{NmJsonHelpers.Q(sessionId)},\"step\":{stepJson}}}";
            return RespondAsync(json, ct);
        });
        Bridge?.Subscribe("tourSaved", args =>
        {
            var tourId = args.GetValueOrDefault("tour_id", "0");
            var tourName = args.GetValueOrDefault("tour_name", "Tour");
            // tour_id is inserted unquoted as a JSON number. The "0" default keeps the output
            // valid JSON when the id is missing.
            var json = $"{{\"type\":\"tour_saved_to_odoo\",\"tour_id\":{tourId},\"tour_name\":{NmJsonHelpers.Q(tourName)}}}";
            return RespondAsync(json, ct);
        });

        // The GUI asks this host to disconnect: flush stdout and exit the process immediately.
        Bridge?.Subscribe("disconnect", () =>
        {
            _logger.LogInformation("Disconnect requested by GUI — closing native messaging port");
            // The flush is best effort. Any error is swallowed because the process exits on the
            // next line whatever happens.
            try { _stdout?.Flush(); } catch { }
            // Use Environment.Exit so any in-flight readers/writers don't block.
            Environment.Exit(0);
            // This line is never reached, because Environment.Exit does not return. It is only
            // there to satisfy the delegate's return type.
            return Task.CompletedTask;
        });

        Bridge?.Subscribe("dictationStarted", () =>
        {
            // Cancelling the pending dictation timeout stops the gui_not_running error from being
            // sent once the GUI has confirmed the mic started.
            _dictationStartCts?.Cancel();
            return Task.CompletedTask;
        });

        Bridge?.Subscribe("dictationResult", args =>
        {
            var text    = args.GetValueOrDefault("text",     "");
            var isFinal = args.GetValueOrDefault("is_final", "false") == "true";
            var json    = $"{{\"type\":\"dictation_result\",\"text\":{NmJsonHelpers.Q(text)},\"is_final\":{(isFinal ? "true" : "false")}}}";
            return RespondAsync(json, ct);
        });

        Bridge?.Subscribe("dictationError", args =>
        {
            var error = args.GetValueOrDefault("error", "unknown");
            var json  = $"{{\"type\":\"dictation_error\",\"error\":{NmJsonHelpers.Q(error)}}}";
            return RespondAsync(json, ct);
        });

        Bridge?.Subscribe("dictationLevel", args =>
        {
            var levelStr = args.GetValueOrDefault("level", "0");
            // The level is parsed and formatted with the invariant culture so that a comma decimal
            // separator can never end up inside the JSON. Unparseable input becomes 0.
            var level    = double.TryParse(levelStr,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v) ? v : 0.0;
            var json = $"{{\"type\":\"dictation_level\",\"level\":{level.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}";
            return RespondAsync(json, ct);
        });

        // The event stream and the heartbeat run unobserved. Their tasks are not awaited, so they
        // end only through the host token.
        if (Bridge != null)
            _ = Bridge.StartEventStreamAsync(ct);

        // Presence heartbeat so the desktop GUI can show "Extension: connected" whenever
        // Chrome has the extension loaded.
        if (Bridge != null)
            _ = RunExtensionHeartbeatAsync(ConnectingExtensionId(), ct);

        while (!ct.IsCancellationRequested)
        {
            // The loop handles one message at a time. Long-running work, such as the API proxy,
            // must be moved off this loop or it blocks every later message.
            var msg = await ReadMessageAsync(stdin, ct);
            if (msg == null)
            {
                _logger.LogInformation("stdin closed, stopping native messaging host");
                break;
            }
            await HandleMessageAsync(stdout, msg, ct);
        }
    }

    /// <summary>
    /// Chrome launches native messaging hosts with the connecting extension's origin as a
    /// positional argument, e.g. chrome-extension://abcdef/ — we normalise to the bare id.
    /// </summary>
    internal static string? ConnectingExtensionId()
    {
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
            {
                var rest = arg["chrome-extension://".Length..];
                var slash = rest.IndexOf('/');
                var id = slash >= 0 ? rest[..slash] : rest;
                return id.Length == 0 ? null : id;
            }
        }
        return null;
    }

    /// <summary>
    /// Periodically publish "a Chrome extension is loaded" so the desktop GUI's presence
    /// indicator stays live. Runs every 5 s until cancelled.
    /// </summary>
    private async Task RunExtensionHeartbeatAsync(string? origin, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Bridge is checked on every pass because the property can be reassigned while the
                // loop is running.
                if (Bridge != null)
                    await Bridge.SendExtensionAliveAsync(origin);
                // Cancelling during the delay throws, and the catch below turns that throw into a
                // normal exit of the heartbeat.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    // -- Framed I/O ------------------------------------------------------------

    private async Task RespondAsync(string json, CancellationToken ct)
    {
        // The stream is read once into a local so the null check and the write use the same
        // reference. Before RunAsync sets the stream, events are dropped silently.
        var sink = _stdout;
        if (sink is null) return;
        // Every outgoing message goes through this lock, including bridge callbacks, the bus
        // client, fire-and-forget API replies and the dictation timer. Writing to the stream
        // directly would interleave frames from different tasks.
        await _writeLock.WaitAsync(ct);
        try   { await WriteMessageAsync(sink, json, ct); }
        finally { _writeLock.Release(); }
    }

    private static async Task<byte[]?> ReadMessageAsync(Stream stdin, CancellationToken ct)
    {
        // Read 4-byte length prefix
        var lengthBuf = ArrayPool<byte>.Shared.Rent(4);
        try
        {
            var bytesRead = await stdin.ReadExactAsync(lengthBuf.AsMemory(0, 4), ct);
            if (bytesRead < 4) return null; // EOF

            // Chrome writes the length prefix in native byte order, which is little-endian on the
            // platforms this host runs on, so the four bytes are assembled low byte first.
            // Example: bytes 0x10 0x00 0x00 0x00 give a 16-byte body.
            var length = (uint)(lengthBuf[0] | (lengthBuf[1] << 8) | (lengthBuf[2] << 16) | (lengthBuf[3] << 24));
            // A zero or oversized length is treated like end of input and stops the read loop
            // instead of being skipped. Skipping is not possible anyway, because once the framing
            // is out of step nothing after it can be trusted.
            if (length == 0 || length > MaxMessageSize) return null;

            var body = new byte[length];
            var actual = await stdin.ReadExactAsync(body, ct);
            // A short read means stdin closed in the middle of a body. Returning null ends the
            // host rather than handing a partial message to the JSON parser.
            return actual < (int)length ? null : body;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(lengthBuf);
        }
    }

    private static async Task WriteMessageAsync(Stream stdout, string json, CancellationToken ct)
    {
        var msgBytes = Encoding.UTF8.GetBytes(json);
        // The rented buffer can be longer than requested, so the write below slices exactly 4 +
        // length bytes and never sends the pool's trailing bytes.
        var buf = ArrayPool<byte>.Shared.Rent(4 + msgBytes.Length);
        try
        {
            var len = (uint)msgBytes.Length;
            // The prefix is written little-endian to match the read side. Example: a 300-byte body
            // gives 0x2C 0x01 0x00 0x00.
            buf[0] = (byte)len;
            buf[1] = (byte)(len >> 8);
            buf[2] = (byte)(len >> 16);
            buf[3] = (byte)(len >> 24);
            msgBytes.CopyTo(buf, 4);
            await stdout.WriteAsync(buf.AsMemory(0, 4 + msgBytes.Length), ct);
            // The flush is needed so that each message reaches Chrome straight away. Without it a
            // reply could stay buffered while the extension waits for it.
            await stdout.FlushAsync(ct);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buf);
        }
    }

    // -- Handlers --------------------------------------------------------------

    private async Task HandleMessageAsync(Stream stdout, byte[] data, CancellationToken ct)
    {
        JsonNode? node;
        try
        {
            // Any parse failure, for example a non-UTF-8 or truncated body, is logged and the
            // message is dropped without a reply to the extension.
            node = JsonNode.Parse(data);
        }
        catch
        {
            _logger.LogWarning("Invalid native message — JSON parse failed");
            return;
        }

        // GetValue<string> throws when "type" is not a JSON string. That throw happens outside the
        // try below, so it escapes to RunAsync.
        var type = node?["type"]?.GetValue<string>();
        if (string.IsNullOrEmpty(type))
        {
            _logger.LogWarning("Native message missing 'type' field");
            return;
        }

        _logger.LogDebug("NM received: {Type}", type);

        // Shared helper for "respond to Chrome via stdout with framing + write lock".
        Task respond(string json) => RespondAsync(json, ct);

        try
        {
            switch (type)
            {
                case "request_connection":
                    await HandleConnectionRequestAsync(respond);
                    break;

                case "request_screenshot":
                    await HandleScreenshotRequestAsync(respond, ct);
                    break;

                case "odoo_api_request":
                    // Fire-and-forget: the response is written when the task completes,
                    // letting the NM message loop keep reading stdin while the call is in flight.
                    _ = Task.Run(() => HandleOdooApiRequestAsync(node, ct), ct);
                    break;

                case "request_activity_level":
                    await respond($"{{\"type\":\"activity_level_response\",\"activity_level\":{_activity.GetActivityLevel()}}}");
                    break;

                case "tracking_state":
                    _logger.LogDebug("tracking_state received: {Json}", node?.ToJsonString());
                    if (Bridge != null)
                        await Bridge.SendTimerChangedAsync();
                    await respond("{\"type\":\"tracking_state_ack\"}");
                    break;

                case "browser_context":
                    // Extension pushes the current page URL to the recorder coordinator.
                    TourRecorder?.UpdateBrowserContext(node?["url"]?.GetValue<string>());
                    break;

                case "start_tour_recording":
                    await HandleStartTourRecordingAsync(node!, respond, ct);
                    break;

                case "stop_tour_recording":
                {
                    var sessionId = node?["session_id"]?.GetValue<string>() ?? string.Empty;
                    TourRecorder?.StopSession();
                    // Stop is forwarded to the GUI only when no in-process recorder exists. The
                    // two paths are alternatives, so the session is never stopped twice.
                    if (TourRecorder == null && Bridge != null)
                        await Bridge.SendStopTourRecordingAsync();
                    // The acknowledgement is sent whether or not any session existed, so the
                    // extension always gets a reply.
                    await respond($"{{\"type\":\"tour_recording_stopped\",\"session_id\":\"{sessionId}\"}}");
                    break;
                }

                case "cancel_tour_recording":
                {
                    var sessionId = node?["session_id"]?.GetValue<string>() ?? string.Empty;
                    TourRecorder?.CancelSession();
                    if (TourRecorder == null && Bridge != null)
                        await Bridge.SendCancelTourRecordingAsync();
                    await respond($"{{\"type\":\"tour_recording_cancelled\",\"session_id\":\"{sessionId}\"}}");
                    break;
                }

                case "chat_subscribe":
                    await HandleChatSubscribeAsync(node!);
                    break;

                case "chat_unsubscribe":
                {
                    // GetValue<int> throws when channel_id is not numeric. That reaches the catch
                    // below and produces an error frame.
                    var uv = node?["channel_id"]?.GetValue<int>();
                    if (uv is { } unsubId)
                        await Bus.UnsubscribeAsync(unsubId);
                    break;
                }

                case "odoo_tour_recording_started":
                    _logger.LogInformation("Odoo tour recording started: {SessionId}", node?["session_id"]?.GetValue<string>() ?? "");
                    break;

                case "tour_pause_state":
                {
                    // Extension → GUI: relay the current pause state.
                    var paused = node?["paused"]?.GetValue<bool>() ?? false;
                    if (Bridge != null)
                        await Bridge.SendTourPauseStateAsync(paused);
                    break;
                }

                case "odoo_tour_recording_saved":
                    _logger.LogInformation("Odoo tour recording saved: {TourId}", node?["tour_id"]?.GetValue<int>() ?? 0);
                    break;

                case "tour_export_ready":
                    await HandleTourExportReadyAsync(node!, ct);
                    break;

                case "tour_record_begin":
                    await HandleTourRecordBeginAsync(node!, respond);
                    break;

                case "tour_record_step":
                    await HandleTourRecordStepAsync(node!, respond);
                    break;

                case "tour_record_shot_update":
                    await HandleTourRecordShotUpdateAsync(node!, respond);
                    break;

                case "tour_record_step_remove":
                    // Intentionally ignored — finalize sends the authoritative step list.
                    _logger.LogDebug("tour_record_step_remove: ignored (finalize is authoritative)");
                    break;

                case "tour_record_finalize":
                    await HandleTourRecordFinalizeAsync(node!, respond, ct);
                    break;

                case "focus_tour_composer":
                    HandleFocusTourComposer(node!);
                    break;

                case "query_composer_state":
                    await HandleQueryComposerStateAsync(respond);
                    break;

                case "start_dictation":
                    HandleStartDictation(node!, ct);
                    break;

                case "stop_dictation":
                    _dictationStartCts?.Cancel();
                    if (Bridge != null)
                        _ = Bridge.SendStopDictationAsync();
                    break;

                case "open_app_settings":
                    TryLaunchUrl("caldafen-desktop://settings");
                    break;

                case "open_dictation_settings":
                    TryLaunchUrl("ms-settings:privacy-speech");
                    break;

                default:
                    _logger.LogWarning("Unknown message type: {Type}", type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NM handler crashed for type={Type}", type);
            // The error frame includes request_type so the extension can link it to its request.
            // The type is already known to be a non-empty string at this point.
            try { await RespondAsync($"{{\"type\":\"error\",\"request_type\":\"{type}\",\"error\":{NmJsonHelpers.Q(ex.Message)}}}", ct); }
            catch (Exception responseEx) { _logger.LogError(responseEx, "Also failed to write error response"); }
        }
    }

    private async Task HandleConnectionRequestAsync(Func<string, Task> respond)
    {
        // Prefer the GUI's live session over disk state. Falls through to disk if the
        // GUI doesn't answer.
        if (Bridge != null)
        {
            // The 500 ms cap bounds how long the extension waits before the disk-based answer
            // below is used.
            var live = await Bridge.RequestCredentialsAsync(timeout: TimeSpan.FromMilliseconds(500));
            if (live != null)
            {
                // Strip api_key — it must not be forwarded to the Chrome extension.
                await respond(NativeMessagingHost.StripApiKey(live));
                return;
            }
        }

        // Reporting connected requires both saved settings and a stored API key. The key itself is
        // never included in the reply.
        if (!_settings.IsConfigured || string.IsNullOrEmpty(_credentials.GetApiKey()))
        {
            await respond("{\"type\":\"connection_response\",\"connected\":false}");
            return;
        }

        var resp = $$"""
            {
              "type":"connection_response","connected":true,
              "server_url":{{NmJsonHelpers.Q(_settings.ServerUrl)}},
              "db":{{NmJsonHelpers.Q(_settings.Database)}},
              "user_name":{{NmJsonHelpers.Q(_settings.ConnectedUserName)}}
            }
            """;
        await respond(resp);
    }

    /// <summary>
    /// Returns a copy of the connection-response JSON with the api_key field
    /// removed. Returns the input unchanged if it cannot be parsed.
    /// </summary>
    internal static string StripApiKey(string connectionResponseJson)
    {
        try
        {
            var node = JsonNode.Parse(connectionResponseJson);
            if (node is JsonObject obj && obj.ContainsKey("api_key"))
                obj.Remove("api_key");
            // Only a top-level object is stripped. A response of any other shape is re-serialised
            // unchanged.
            return node?.ToJsonString() ?? connectionResponseJson;
        }
        catch { return connectionResponseJson; }
    }

    private async Task HandleScreenshotRequestAsync(Func<string, Task> respond, CancellationToken ct)
    {
        // Refuse when no API key is stored.
        if (string.IsNullOrEmpty(_credentials.GetApiKey()))
        {
            await respond("{\"type\":\"screenshot_response\",\"error\":\"not_connected\"}");
            return;
        }

        var quality = _settings.ScreenshotQuality;
        // A null result means the capture failed. It is reported to the extension as
        // capture_failed rather than as an exception.
        var jpegBytes = await _capture.CaptureJpegAsync(quality, ct);
        if (jpegBytes == null)
        {
            await respond("{\"type\":\"screenshot_response\",\"error\":\"capture_failed\"}");
            return;
        }

        // The image goes inline as base64, which is about 4/3 of the JPEG size. Example: a 3 MB
        // capture becomes about 4 MB of JSON. Chrome limits how large a single message to the
        // extension may be.
        var b64 = Convert.ToBase64String(jpegBytes);
        var ts  = DateTimeOffset.UtcNow.ToString("o");
        await respond($"{{\"type\":\"screenshot_response\",\"image\":\"{b64}\",\"source\":\"desktop_capture\",\"timestamp\":\"{ts}\"}}");
    }

    // -- Tour recording handlers -----------------------------------------------

    private async Task HandleStartTourRecordingAsync(JsonNode msg, Func<string, Task> respond, CancellationToken ct)
    {
        // A missing session_id gets a fresh GUID so that the start acknowledgement and the step
        // events still share an id.
        var sessionId   = msg["session_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        var odooTabUrl  = msg["odoo_tab_url"]?.GetValue<string>();

        if (TourRecorder != null)
        {
            // In-process: drive the coordinator directly, which streams step events
            // back through this same NM channel as `tour_step_captured`.
            TourRecorder.StartSession(sessionId, odooTabUrl, async (step) =>
            {
                var stepJson = JsonSerializer.Serialize(step, NmJsonContext.Default.NativeTourStep);
                // sessionId is inserted between quotes without escaping, so a value containing a
                // quote would produce invalid JSON.
                await RespondAsync($"{{\"type\":\"tour_step_captured\",\"session_id\":\"{sessionId}\",\"step\":{stepJson}}}", ct);
            });
        }
        else if (Bridge != null)
        {
            // Split-process: forward to the GUI process.
            await Bridge.SendStartTourRecordingAsync(sessionId, odooTabUrl);
        }

        await respond($"{{\"type\":\"tour_recording_started\",\"session_id\":\"{sessionId}\"}}");
    }

    // -- Tour push handlers ----------------------------------------------------
    //
    // The streaming protocol (begin → step… → finalize) is driven by the extension.
    // This native host writes screenshots and metadata to disk and forwards the
    // finalized push to the GUI process via the bridge.

    /// <summary>
    /// The extension finalized a tour export. Forward the payload to the GUI process.
    /// </summary>
    private async Task HandleTourExportReadyAsync(JsonNode msg, CancellationToken ct)
    {
        var payloadJson = msg["payload"]?.ToJsonString();
        if (string.IsNullOrEmpty(payloadJson))
        {
            _logger.LogWarning("tour_export_ready: missing payload — dropping");
            return;
        }

        if (Bridge != null)
        {
            await Bridge.SendTourExportReadyAsync(payloadJson, ct);
        }
        else
        {
            _logger.LogWarning("tour_export_ready: no bridge — cannot forward to GUI");
        }

        // This line is logged even when there is no bridge and nothing was forwarded.
        _logger.LogInformation("tour_export_ready: forwarded to GUI process via named pipe");
    }

    /// <summary>
    /// Ask the GUI to focus its tour composer, optionally for a given tour id.
    /// </summary>
    private void HandleFocusTourComposer(JsonNode msg)
    {
        var tourId = msg["tour_id"]?.GetValue<int?>();
        Bridge?.SendFocusTourComposer(tourId);
    }

    /// <summary>
    /// Extension-side query: returns whether the App has a tour-composer view open.
    /// Reports false when there is no bridge to the App.
    /// </summary>
    private async Task HandleQueryComposerStateAsync(Func<string, Task> respond)
    {
        bool isOpen = Bridge is not null &&
            await Bridge.RequestComposerStateAsync(timeout: TimeSpan.FromMilliseconds(500));
        await respond($"{{\"type\":\"composer_state\",\"is_open\":{(isOpen ? "true" : "false")}}}");
    }

    // -- Dictation handlers ----------------------------------------------------

    /// <summary>
    /// Extension is requesting the desktop mic. The request is forwarded to the GUI process
    /// via the bridge. If the GUI isn't running, or doesn't confirm with dictationStarted
    /// within 600 ms, respond with <c>dictation_error: gui_not_running</c>.
    /// </summary>
    private void HandleStartDictation(JsonNode msg, CancellationToken ct)
    {
        var lang = msg["lang"]?.GetValue<string>() ?? "en-US";
        if (Bridge == null)
        {
            _ = RespondAsync("{\"type\":\"dictation_error\",\"error\":\"gui_not_running\"}", ct);
            return;
        }

        _ = Bridge.SendStartDictationAsync(lang);

        // A second start replaces the timer from the first one. Cancelling it prevents the earlier
        // request from later reporting a false gui_not_running.
        _dictationStartCts?.Cancel();
        var cts = new CancellationTokenSource();
        _dictationStartCts = cts;
        _ = Task.Run(async () =>
        {
            try   { await Task.Delay(600, cts.Token); }
            catch (OperationCanceledException) { return; }
            // This repeats the check in case dictationStarted cancelled the token just as the
            // delay finished.
            if (!cts.IsCancellationRequested)
                await RespondAsync("{\"type\":\"dictation_error\",\"error\":\"gui_not_running\"}", ct);
        }, ct);
    }

    // -- Chat event bus --------------------------------------------------------

    /// <summary>
    /// Extension sends chat_subscribe with a channel id so the desktop bus client
    /// subscribes to that channel.
    /// </summary>
    private async Task HandleChatSubscribeAsync(JsonNode msg)
    {
        var id = msg["channel_id"]?.GetValue<int>();
        // A missing channel_id is ignored with no reply. A non-numeric one throws and is turned
        // into an error frame by the caller.
        if (id == null) return;
        if (!_api.IsConfigured)
        {
            // When the API is not configured, the extension gets a failed subscribe
            // acknowledgement right away and the bus client is never created.
            await EmitBusEventAsync(new OdooBusEvent(BusEventKind.SubscribeAck, id.Value, null, false, "not_connected", false, null));
            return;
        }
        await Bus.SubscribeAsync(id.Value);
    }

    /// <summary>
    /// Bus events arrive outside any request, so they use the host-wide token saved in RunAsync.
    /// </summary>
    private Task EmitBusEventAsync(OdooBusEvent e) => e.Kind switch
    {
        BusEventKind.ChatEvent =>
            RespondAsync(e.AfterId is { } after
                ? $"{{\"type\":\"chat_event\",\"channel_id\":{e.ChannelId},\"after_id\":{after}}}"
                : $"{{\"type\":\"chat_event\",\"channel_id\":{e.ChannelId}}}", _hostCt),
        BusEventKind.SubscribeAck =>
            RespondAsync(e.Error == null
                ? $"{{\"type\":\"chat_subscribe_ack\",\"channel_id\":{e.ChannelId},\"ok\":{(e.Ok ? "true" : "false")}}}"
                : $"{{\"type\":\"chat_subscribe_ack\",\"channel_id\":{e.ChannelId},\"ok\":{(e.Ok ? "true" : "false")},\"error\":{NmJsonHelpers.Q(e.Error)}}}", _hostCt),
        BusEventKind.BusState =>
            RespondAsync($"{{\"type\":\"chat_bus_state\",\"connected\":{(e.Connected ? "true" : "false")}}}", _hostCt),
        BusEventKind.ClaudeStream =>
            RespondAsync($"{{\"type\":\"claude_stream_event\",\"payload\":{e.Payload?.ToJsonString() ?? "null"}}}", _hostCt),
        _ => Task.CompletedTask,
    };

    // -- Odoo API proxy --------------------------------------------------------

    private void TryLaunchUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to launch URL {Url}", url);
        }
    }

    /// <summary>
    /// Forward an Odoo HTTP API request from the extension through the desktop app's
    /// API client and write the result back as <c>odoo_api_response</c>.
    /// </summary>
    private async Task HandleOdooApiRequestAsync(JsonNode? node, CancellationToken ct)
    {
        var requestId = node?["requestId"]?.GetValue<string>() ?? string.Empty;
        var method    = node?["method"]?.GetValue<string>() ?? "GET";
        var endpoint  = node?["endpoint"]?.GetValue<string>();
        var bodyNode  = node?["body"];
        // Treat a literal JSON null body the same as an absent one.
        if (bodyNode is JsonValue jv && jv.TryGetValue<object>(out var rawBody) && rawBody is null)
            bodyNode = null;

        // Helper to write a failed response without a body.
        Task respond2(int status, string error) =>
            RespondAsync($"{{\"type\":\"odoo_api_response\",\"requestId\":{NmJsonHelpers.Q(requestId)},\"ok\":false,\"status\":{status},\"error\":{NmJsonHelpers.Q(error)}}}", ct);

        if (string.IsNullOrEmpty(endpoint))
        {
            await respond2(0, "invalid_endpoint");
            return;
        }

        OdooProxyResult result;
        try
        {
            result = await _api.ProxyAsync(endpoint, method, bodyNode, ct);
        }
        catch (Exception exEx)
        {
            await respond2(0, exEx.Message);
            return;
        }

        // Pre-flight refusals carry status 0 and a known error code.
        if (!result.Ok && result.Status == 0 && result.Error is "invalid_endpoint" or "not_connected")
        {
            await respond2(0, result.Error);
            return;
        }

        // Always surface the body, also on non-2xx responses.
        var bodyJson = string.IsNullOrEmpty(result.BodyJson) ? "null" : result.BodyJson;
        var sb = new StringBuilder();
        sb.Append("{\"type\":\"odoo_api_response\",\"requestId\":").Append(NmJsonHelpers.Q(requestId));
        sb.Append(",\"ok\":").Append(result.Ok ? "true" : "false");
        sb.Append(",\"status\":").Append(result.Status);
        if (IsWellFormedJson(bodyJson))
            sb.Append(",\"body\":").Append(bodyJson);
        else
            sb.Append(",\"body\":").Append(NmJsonHelpers.Q(bodyJson));
        if (result.Error != null)
            sb.Append(",\"error\":").Append(NmJsonHelpers.Q(result.Error));
        sb.Append('}');
        await RespondAsync(sb.ToString(), ct);
    }

    private static bool IsWellFormedJson(string s)
    {
        try
        {
            JsonNode.Parse(s);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extension calls this once when a push opens. Creates the push directory (with its
    /// originals folder) under the incoming root and registers it for this pushId.
    /// </summary>
    private async Task HandleTourRecordBeginAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        // pushId becomes a directory name, so it is checked with the same rule as shotId before
        // any path is built.
        if (string.IsNullOrEmpty(pushId) || !TourLocalStore.IsValidShotId(pushId))
        {
            await respond("{\"type\":\"tour_record_begin_ack\",\"ok\":false,\"error\":\"missing_push_id\"}");
            return;
        }

        var pushDir = Path.Combine(IncomingDir, pushId);
        try
        {
            Directory.CreateDirectory(Path.Combine(pushDir, "originals"));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "tour_record_begin: could not create incoming dir");
            await respond("{\"type\":\"tour_record_begin_ack\",\"ok\":false,\"error\":\"io_error\"}");
            return;
        }

        // Beginning again with the same pushId resets its record of written shots, so shots
        // already on disk can be written a second time.
        lock (_pushLock)
        {
            _activePushDirs[pushId] = pushDir;
            // The set is created empty, and WriteScreenshotAsync adds to it only after a write
            // succeeds.
            _writtenShots[pushId] = new HashSet<string>(StringComparer.Ordinal);
        }

        _logger.LogInformation("tour_record_begin: pushId={PushId} ready", pushId);
        await respond($"{{\"type\":\"tour_record_begin_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":true}}");
    }

    /// <summary>
    /// Each captured step streams as it happens. Write the screenshot (if any) to disk now
    /// rather than at finalize. Steps themselves are not written here; they ride along on
    /// tour_record_finalize.
    /// </summary>
    private async Task HandleTourRecordStepAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        var step   = msg["step"];
        var shotId = step?["shotId"]?.GetValue<string>();

        if (string.IsNullOrEmpty(pushId) || step == null || string.IsNullOrEmpty(shotId))
        {
            _logger.LogWarning("tour_record_step: malformed message");
            // A malformed step gets no acknowledgement, so the extension only sees a missing
            // reply.
            return;
        }

        // The shotId becomes a file name, so reject bad formats here.
        if (!TourLocalStore.IsValidShotId(shotId))
        {
            await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":false,\"error\":\"invalid_shot_id\"}}");
            return;
        }

        string? pushDir;
        lock (_pushLock) { _activePushDirs.TryGetValue(pushId, out pushDir); }

        var b64 = msg["screenshot_b64"]?.GetValue<string>();
        // With an unknown pushId the screenshot is dropped but the step is still acknowledged as
        // ok.
        if (!string.IsNullOrEmpty(b64) && pushDir != null)
            await WriteScreenshotAsync(b64, shotId, pushId, pushDir);

        var clientStepId = step["stepClientId"]?.GetValue<string>() ?? string.Empty;
        await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"stepRef\":{NmJsonHelpers.Q(clientStepId)},\"ok\":true}}");
    }

    /// <summary>
    /// Replaces an existing shot with a newer JPEG.
    /// </summary>
    private async Task HandleTourRecordShotUpdateAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        var shotId = msg["shotId"]?.GetValue<string>();
        var b64 = msg["screenshot_b64"]?.GetValue<string>();

        if (string.IsNullOrEmpty(pushId) || string.IsNullOrEmpty(shotId) || string.IsNullOrEmpty(b64))
        {
            _logger.LogWarning("tour_record_shot_update: malformed message");
            return;
        }

        // See HandleTourRecordStepAsync for why shotId is validated here.
        if (!TourLocalStore.IsValidShotId(shotId))
            return;

        string? pushDir;
        lock (_pushLock) { _activePushDirs.TryGetValue(pushId, out pushDir); }
        // Updates for an unknown or already finalized push are dropped with no reply.
        if (pushDir == null)
            return;

        await WriteScreenshotAsync(b64, shotId, pushId, pushDir, isUpdate: true);
        await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"shotId\":{NmJsonHelpers.Q(shotId)},\"ok\":true}}");
    }

    /// <summary>
    /// Push is done. Write metadata.json into the push directory and hand the directory
    /// off to the GUI via the bridge. If the bridge isn't connected, the directory is
    /// still left on disk.
    /// </summary>
    private async Task HandleTourRecordFinalizeAsync(JsonNode msg, Func<string, Task> respond, CancellationToken ct)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        string? pushDir;
        lock (_pushLock) { pushDir = pushId != null ? _activePushDirs.GetValueOrDefault(pushId) : null; }

        if (string.IsNullOrEmpty(pushId) || pushDir == null)
        {
            await respond("{\"type\":\"tour_record_ack\",\"ok\":false,\"error\":\"unknown_push_id\"}");
            return;
        }

        // A missing or non-array steps value becomes an empty list, so metadata.json always has a
        // steps array.
        var stepsJson = msg["steps"] as JsonArray ?? new JsonArray();
        var tourMeta = msg["tourMeta"];

        var metadataDoc = new JsonObject
        {
            ["pushId"] = pushId,
            ["url"] = msg["startUrl"]?.GetValue<string>() ?? string.Empty,
            ["name"] = tourMeta?["name"]?.GetValue<string>() ?? string.Empty,
            ["summary"] = tourMeta?["summary"]?.GetValue<string>() ?? string.Empty,
            ["description"] = tourMeta?["description"]?.GetValue<string>() ?? string.Empty,
            ["steps"] = stepsJson.DeepClone(),
        };

        try
        {
            var metaPath = Path.Combine(pushDir, "metadata.json");
            // Writing to a temporary file and then renaming it means readers see either the old
            // metadata.json or the complete new one, never a partial file.
            var tmp = metaPath + ".tmp";
            await File.WriteAllTextAsync(tmp, metadataDoc.ToJsonString(), ct);
            File.Move(tmp, metaPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "tour_record_finalize: failed to write metadata.json");
        }

        // Forward to the GUI process. We don't wait for any upload here.
        if (Bridge != null)
        {
            // The push is handed off even when the metadata write failed, so the GUI may receive a
            // directory that has no metadata.json.
            await Bridge.SendTourPushReadyAsync(pushId, pushDir, ct);
        }
        else
        {
            _logger.LogWarning("tour_record_finalize: no bridge — cannot forward to GUI");
        }

        // The push is unregistered only after the hand-off. Any step or update that arrives later
        // for this pushId is then dropped.
        lock (_pushLock)
        {
            _activePushDirs.Remove(pushId);
            _writtenShots.Remove(pushId);
        }

        _logger.LogInformation("tour_record_finalize: pushId={PushId} forwarded to GUI", pushId);
        await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":true}}");
    }

    private async Task WriteScreenshotAsync(string b64, string shotId, string pushId, string pushDir, bool isUpdate = false)
    {
        // Dedup guard: a shotId already written in this push is skipped unless this is an
        // explicit update, so the first write wins.
        lock (_pushLock)
        {
            // The check and the later add are separate locked sections, so two concurrent first
            // writes of the same shot can both go ahead. The rename below makes the last one win
            // on disk.
            if (!isUpdate && _writtenShots.TryGetValue(pushId, out var writtenSet) && writtenSet.Contains(shotId))
                return;
        }

        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); }
        catch { _logger.LogWarning("writeScreenshot: invalid base64 for shotId={ShotId}", shotId); return; }

        var originalsDir = Path.Combine(pushDir, "originals");
        var dest = Path.GetFullPath(Path.Combine(originalsDir, shotId + ".png"));

        // Path traversal guard — shotId must resolve strictly within originalsDir
        if (!dest.StartsWith(Path.GetFullPath(originalsDir), StringComparison.Ordinal))
        {
            _logger.LogError("writeScreenshot: path traversal blocked for shotId={ShotId}", shotId);
            return;
        }

        try
        {
            // Content from the extension is JPEG; disk files are PNG.
            var pngBytes = JpegToPng(bytes);
            var tmp = dest + ".tmp";
            await File.WriteAllBytesAsync(tmp, pngBytes);
            // The rename replaces any earlier file for the shot, so a reader never sees a
            // half-written PNG.
            File.Move(tmp, dest, overwrite: true);
            lock (_pushLock)
            {
                if (!_writtenShots.TryGetValue(pushId, out var s))
                    _writtenShots[pushId] = s = new HashSet<string>(StringComparer.Ordinal);
                s.Add(shotId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "writeScreenshot: failed for shotId={ShotId}", shotId);
        }
    }

    private static byte[] JpegToPng(byte[] jpeg)
    {
        using var inMs = new System.IO.MemoryStream(jpeg);
        // The Bitmap keeps the source stream open for as long as it lives. The using order
        // disposes the bitmap before the input stream.
        using var bmp = new System.Drawing.Bitmap(inMs);
        using var outMs = new System.IO.MemoryStream();
        bmp.Save(outMs, System.Drawing.Imaging.ImageFormat.Png);
        return outMs.ToArray();
    }
}
