using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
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
/// Reads length-prefixed JSON frames from the browser on stdin and dispatches them by "type".
/// Replies and unsolicited events go to stdout under one write lock. GUI events reach the browser
/// through Bridge.
/// </summary>
internal sealed class NativeMessagingHost
{
    private const int MaxMessageSize = 16 * 1024 * 1024;

    private readonly IScreenCaptureManager _capture;
    private readonly IActivityMonitor _activity;
    private readonly ICredentialStore _credentials;
    private readonly ISettingsStore _settings;
    private readonly IOdooApiClient _api;
    private readonly ILogger<NativeMessagingHost> _logger;

    private Stream? _stdout;

    // Cancels a dictation_start activation the moment dictation_started lands
    // — the watchdog only fires when the GUI never answers, i.e.
    // MelbeNor isn't running.
    private CancellationTokenSource? _dictationStartCts;
    /// <summary>
    /// When either of these is null, the matching relay path is skipped.
    /// </summary>
    internal TourRecorderCoordinator? TourRecorder { get; set; }
    internal GuiNmBridge? Bridge { get; set; }

    // pushId → original tour push dir, so tour_record_shot_update can overwrite shots after drag
    private readonly Dictionary<string, string> _activePushDirs = new();
    // pushId -> set of shotIds already written, so we skip re-writes
    private readonly Dictionary<string, HashSet<string>> _writtenShots = new();
    /// <summary>
    /// Guards both _activePushDirs and _writtenShots. It is held only for short dictionary access
    /// and never across an await.
    /// </summary>
    private readonly object _pushLock = new();

    // Serializes all stdout writes. CHAT_EVENT / SUBSCRIBE_ACK / BUS_STATE are
    // pushed unsolicited from the Odoo bus loop — without this lock they race
    // with inbound NM responses (connection_response, screenshot_response, …)
    // and can interleave bytes on the pipe, corrupting the Chrome frame.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // One bus client per host, created on first use.
    private OdooBusClient? _bus;
    /// <summary>
    /// Bus events have no token of their own, so they are written with the host's token set in
    /// RunAsync.
    /// </summary>
    private CancellationToken _hostCt;
    /// <summary>
    /// Created lazily on the first chat_subscribe or chat_unsubscribe. Its events reach the browser
    /// through EmitBusEventAsync.
    /// </summary>
    private OdooBusClient Bus => _bus ??= new OdooBusClient(
        _settings, _api, _logger, EmitBusEventAsync);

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

    // Same resolution as GuiNmBridge.IncomingDir — the NM host reads and
    // deletes inbox folders itself, so this path must match exactly.
    private static string IncomingDir =>
        Path.Combine(
            Environment.GetEnvironmentVariable("CALDAFEN_TOURS_ROOT")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "tours"),
            "incoming");

    /// <summary>
    /// Registers the GUI relays and then reads frames until stdin closes, a frame is bad, or ct is
    /// cancelled.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        _logger.LogInformation("Native messaging host started");

        using var stdin = Console.OpenStandardInput();
        using var stdout = Console.OpenStandardOutput();
        await RunAsync(stdin, stdout, ct);
    }

    /// <summary>The same, on the streams given: the browser's stdin and stdout, or a test's.</summary>
    internal async Task RunAsync(Stream stdin, Stream stdout, CancellationToken ct)
    {
        _hostCt = ct;
        _stdout = stdout;

        // Relay GUI → extension commands through NM stdout to extension
        Bridge?.Subscribe("tourStart", () =>
        {
            _logger.LogInformation("Relaying tourStart → request_odoo_tour_start to extension");
            return RespondAsync("{\"type\":\"request_odoo_tour_start\"}", ct);
        });

        Bridge?.Subscribe("tourStop", () =>
        {
            return RespondAsync("{\"type\":\"request_odoo_tour_stop\"}", ct);
        });

        // GUI sends timerChangedByApp whenever a timer is started or stopped.
        // Forward as a minimal `timer_changed` signal to the browser so it can
        // refetch. The raw args are not relayed; the browser only needs to
        // know that the state changed.
        Bridge?.Subscribe("timerChangedByApp", () =>
        {
            return RespondAsync("{\"type\":\"timer_changed\"}", ct);
        });

        // GUI sends tourTogglePause() → request_odoo_tour_toggle_pause to the extension.
        Bridge?.Subscribe("tourTogglePause", () =>
        {
            return RespondAsync("{\"type\":\"request_odoo_tour_toggle_pause\"}", ct);
        });

        // GUI sends tourCancel() → request_odoo_tour_cancel to the extension.
        Bridge?.Subscribe("tourCancel", () =>
        {
            _logger.LogInformation("Relaying tourCancel → request_odoo_tour_cancel to extension");
            return RespondAsync("{\"type\":\"request_odoo_tour_cancel\"}", ct);
        });

        // GUI sends tourStepCaptured({session_id, step}) → tour_step_captured to the extension.
        Bridge?.Subscribe("tourStepCaptured", (Dictionary<string, string> args) =>
        {
            var sessionId = args.GetValueOrDefault("session_id", "");
            var stepJson = args.GetValueOrDefault("step", "{}");
            // step is inserted raw, so it must already be JSON. It defaults to an empty object.
            var msg = $"{{\"type\":\"tour_step_captured\",\"session_id\":{NmJsonHelpers.Q(sessionId)},\"step\":{stepJson}}}";
            return RespondAsync(msg, ct);
        });

        // GUI sends tourSaved({tour_id, tour_name}) → tour_saved_to_odoo to the extension.
        Bridge?.Subscribe("tourSaved", (Dictionary<string, string> args) =>
        {
            var tourId = args.GetValueOrDefault("tour_id", "0");
            var tourName = args.GetValueOrDefault("tour_name", "Tour");
            // tour_id is inserted unquoted, so it must be numeric text. It defaults to 0.
            var msg = $"{{\"type\":\"tour_saved_to_odoo\",\"tour_id\":{tourId},\"tour_name\":{NmJsonHelpers.Q(tourName)}}}";
            return RespondAsync(msg, ct);
        });

        // GUI sends disconnect() → exit the host so the browser's native
        // messaging port closes and the extension's reconnect backoff kicks in.
        Bridge?.Subscribe("disconnect", () =>
        {
            _logger.LogInformation("Disconnect requested by GUI — closing native messaging port");
            try { _stdout?.Flush(); } catch { }
            // Environment.Exit does not unwind the using blocks in RunAsync, so stdout is flushed
            // first so that any frame already written reaches the browser. The return below is
            // never reached.
            Environment.Exit(0);
            return Task.CompletedTask;
        });

        // ── Dictation (extension voice commands) ──────────────────────────
        Bridge?.Subscribe("dictationStarted", () =>
        {
            _dictationStartCts?.Cancel();
            return Task.CompletedTask;
        });

        Bridge?.Subscribe("dictationResult", (Dictionary<string, string> args) =>
        {
            var text    = args.GetValueOrDefault("text", "");
            // Only the exact string "true" counts as final.
            var isFinal = args.GetValueOrDefault("is_final", "false") == "true";
            return RespondAsync($"{{\"type\":\"dictation_result\",\"text\":{NmJsonHelpers.Q(text)},\"is_final\":{(isFinal ? "true" : "false")}}}", ct);
        });

        Bridge?.Subscribe("dictationError", (Dictionary<string, string> args) =>
        {
            return RespondAsync($"{{\"type\":\"dictation_error\",\"error\":{NmJsonHelpers.Q(args.GetValueOrDefault("error", "unknown"))}}}", ct);
        });

        // The level is parsed and written in the invariant culture.
        Bridge?.Subscribe("dictationLevel", (Dictionary<string, string> args) =>
        {
            // If parsing fails, level stays 0.
            double.TryParse(
                args.GetValueOrDefault("level", "0"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var level);
            return RespondAsync("{\"type\":\"dictation_level\",\"level\":" + level.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}", ct);
        });

        // The event stream is started without awaiting and runs for the life of the host.
        if (Bridge != null)
            Bridge.StartEventStreamAsync(ct);

        // Report the connecting extension's id to the GUI while the host lives.
        if (Bridge != null)
            RunExtensionHeartbeatAsync(ConnectingExtensionId(), ct);

        while (!ct.IsCancellationRequested)
        {
            var message = await ReadMessageAsync(stdin, ct);
            // This is also null for a malformed, empty or oversize frame, which ends the host as
            // well.
            if (message == null)
            {
                _logger.LogInformation("stdin closed, stopping native messaging host");
                break;
            }

            // Messages are handled one at a time. Only odoo_api_request is handed off so it does
            // not hold up later reads.
            await HandleMessageAsync(stdout, message, ct);
        }
    }

    /// <summary>
    /// The extension id taken from the first <c>chrome-extension://&lt;id&gt;/...</c>
    /// command-line argument the browser hands to the host. Null when there is none.
    /// </summary>
    internal static string? ConnectingExtensionId()
    {
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            const string scheme = "chrome-extension://";
            if (!arg.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) continue;

            var rest = arg[scheme.Length..];
            var slash = rest.IndexOf('/');
            var id = slash >= 0 ? rest[..slash] : rest;
            return id.Length > 0 ? id : null;
        }
        return null;
    }

    /// <summary>
    /// Proves — every 5 s, for the life of this host — that this browser's
    /// extension can actually reach the GUI, so a link that is accepted but
    /// never satisfied shows as "not linked" instead of a false green check.
    /// </summary>
    private async Task RunExtensionHeartbeatAsync(string? origin, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Re-read the Bridge each tick.
                if (Bridge != null)
                    await Bridge.SendExtensionAliveAsync(origin);

                // Cancellation throws out of Delay, and that exception ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RespondAsync(string json, CancellationToken ct)
    {
        // Before RunAsync sets _stdout, every reply and bus event is dropped without an error.
        var sink = _stdout;
        if (sink == null) return;
        // If WaitAsync is cancelled it throws before the try, so Release is never called for a
        // lock that was not taken.
        await _writeLock.WaitAsync(ct);
        try { await WriteMessageAsync(sink, json, ct); }
        finally { _writeLock.Release(); }
    }

    private static async Task<byte[]?> ReadMessageAsync(Stream stdin, CancellationToken ct)
    {
        var lengthBuf = ArrayPool<byte>.Shared.Rent(4);
        try
        {
            int read = await stdin.ReadExactAsync(lengthBuf.AsMemory(0, 4), ct);
            if (read < 4) return null;

            // The 4-byte length prefix is read little-endian: bytes 2C 01 00 00 give 0x012C = 300.
            // A zero length, a length over MaxMessageSize, or a short read all return null, which
            // RunAsync treats like closed stdin and stops the host.
            uint length = (uint)(lengthBuf[0] | (lengthBuf[1] << 8) | (lengthBuf[2] << 16) | (lengthBuf[3] << 24));
            if (length == 0 || length > MaxMessageSize) return null;

            var body = new byte[length];
            int bodyRead = await stdin.ReadExactAsync(body, ct);
            return bodyRead < length ? null : body;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(lengthBuf);
        }
    }

    private static async Task WriteMessageAsync(Stream stdout, string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // The rented array may be larger than requested, so only the slice of 4 + payload.Length
        // bytes is written below.
        var buf = ArrayPool<byte>.Shared.Rent(4 + payload.Length);
        try
        {
            var len = (uint)payload.Length;
            // The length prefix is written little-endian to match ReadMessageAsync: a 300-byte
            // payload gets the prefix 2C 01 00 00.
            buf[0] = (byte)len;
            buf[1] = (byte)(len >> 8);
            buf[2] = (byte)(len >> 16);
            buf[3] = (byte)(len >> 24);
            payload.CopyTo(buf, 4);
            await stdout.WriteAsync(buf.AsMemory(0, 4 + payload.Length), ct);
            // Each frame is flushed right away so the browser receives it without waiting for more
            // output.
            await stdout.FlushAsync(ct);
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    private async Task HandleMessageAsync(Stream stdout, byte[] data, CancellationToken ct)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(data);
        }
        catch
        {
            _logger.LogWarning("Invalid native message — JSON parse failed");
            return;
        }
        var type = node?["type"]?.GetValue<string>();
        if (string.IsNullOrEmpty(type))
        {
            _logger.LogWarning("Native message missing 'type' field");
            return;
        }
        _logger.LogDebug("NM received: {Type}", type);

        try
        {
        async Task respond(string json) => await RespondAsync(json, ct);

        switch (type)
        {
            case "request_connection":
                await HandleConnectionRequestAsync(respond);
                break;

            case "request_screenshot":
                await HandleScreenshotRequestAsync(respond, ct);
                break;

            case "odoo_api_request":
                // Proxied calls run off the read loop so a slow backend call does not block the
                // messages behind it. Replies can therefore arrive out of order and are matched by
                // requestId. Exceptions here are not caught by the catch below.
                _ = Task.Run(() => HandleOdooApiRequestAsync(node!, ct), ct);
                break;

            case "request_activity_level":
                await respond($"{{\"type\":\"activity_level_response\",\"activity_level\":{_activity.GetActivityLevel()}}}");
                break;

            case "tracking_state":
                // Browser reports its timer state; the GUI is told to refresh
                // and the browser gets an ack.
                _logger.LogDebug("tracking_state received: {Json}", node!.ToJsonString());
                if (Bridge != null)
                    await Bridge.SendTimerChangedAsync();
                await respond("{\"type\":\"tracking_state_ack\"}");
                break;

            // ── Browser context ──────────────────────────────────────────────
            case "browser_context":
                // Extension forwarded the active Odoo tab URL — used by tour
                // recording when the desktop app is not capturing from Odoo.
                TourRecorder?.UpdateBrowserContext(node!["url"]?.GetValue<string>());
                break;

            // ── Tour recording (desktop → browser direction) ─────────────────
            case "start_tour_recording":
                await HandleStartTourRecordingAsync(node!, respond, ct);
                break;

            case "stop_tour_recording":
            {
                var stopSessionId = node!["session_id"]?.GetValue<string>() ?? "";
                TourRecorder?.StopSession();
                // The GUI is told to stop only when there is no in-process TourRecorder.
                if (TourRecorder is null && Bridge != null)
                    await Bridge.SendStopTourRecordingAsync();
                await respond($"{{\"type\":\"tour_recording_stopped\",\"session_id\":{NmJsonHelpers.Q(stopSessionId)}}}");
                break;
            }

            case "cancel_tour_recording":
            {
                var cancelSessionId = node!["session_id"]?.GetValue<string>() ?? "";
                TourRecorder?.CancelSession();
                if (TourRecorder is null && Bridge != null)
                    await Bridge.SendCancelTourRecordingAsync();
                await respond($"{{\"type\":\"tour_recording_cancelled\",\"session_id\":{NmJsonHelpers.Q(cancelSessionId)}}}");
                break;
            }

            // ── Chat bus ──
            case "chat_subscribe":
                await HandleChatSubscribeAsync(node!);
                break;

            case "chat_unsubscribe":
            {
                // A channel_id that is not a number throws, and the catch below answers with an
                // error message.
                var ch = node!["channel_id"]?.GetValue<int>();
                if (ch is { } c) await Bus.UnsubscribeAsync(c);
                break;
            }

            // ── Odoo recording lifecycle ──────────────────────────────────────
            case "tour_pause_state":
            {
                var paused = node!["paused"]?.GetValue<bool>() ?? false;
                if (Bridge != null) await Bridge.SendTourPauseStateAsync(paused);
                break;
            }

            case "odoo_tour_recording_started":
                _logger.LogInformation("Odoo tour recording started: {SessionId}",
                    node!["session_id"]?.GetValue<string>() ?? "");
                break;

            case "odoo_tour_recording_saved":
                _logger.LogInformation("Odoo tour recording saved: {TourId}",
                    node!["tour_id"]?.GetValue<int>() ?? 0);
                break;

            case "tour_export_ready":
                await HandleTourExportReadyAsync(node!, ct);
                break;

            // ── Tour push (per-step native push replacing custom_tour_export) ──
            case "tour_record_begin":
                await HandleTourRecordBeginAsync(node!, respond);
                break;

            case "tour_record_step":
                await HandleTourRecordStepAsync(node!, respond);
                break;

            case "tour_record_shot_update":
                await HandleTourRecordShotUpdateAsync(node!, respond);
                break;

            // Finalize sends the complete steps array, so single removals do not need handling.
            case "tour_record_step_remove":
                // Finalize is authoritative; removals are not handled per message.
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
                // Kill the watchdog explicitly before forwarding the stop.
                _dictationStartCts?.Cancel();
                // The stop command is sent without awaiting.
                if (Bridge != null) Bridge.SendStopDictationAsync();
                break;

            case "open_app_settings":
                TryLaunchUrl("caldafen-desktop://settings");
                break;

            case "connect_server":
            {
                var serverUrl = node!["server_url"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    await respond("{\"type\":\"connect_server_ack\",\"ok\":false,\"error\":\"missing_server_url\"}");
                    break;
                }
                TryLaunchUrl(ConnectLink.LinkForServer(serverUrl));
                await respond("{\"type\":\"connect_server_ack\",\"ok\":true}");
                break;
            }

            case "open_dictation_settings":
                // ms-settings URI opens the Windows Settings app directly to the speech privacy page.
                TryLaunchUrl("ms-settings:privacy-speech");
                break;

            default:
                _logger.LogWarning("Unknown message type: {Type}", type);
                break;
        }
        }
        catch (Exception ex)
        {
            // Any handler failure is reported back as type "error" naming the request type. The
            // read loop keeps running.
            _logger.LogError(ex, "NM handler crashed for type={Type}", type);
            try
            {
                var errEsc = NmJsonHelpers.Q(ex.Message);
                await RespondAsync($"{{\"type\":\"error\",\"request_type\":{NmJsonHelpers.Q(type)},\"error\":{errEsc}}}", ct);
            }
            catch (Exception innerEx) { _logger.LogError(innerEx, "Also failed to write error response"); }
        }
    }

    private async Task HandleConnectionRequestAsync(Func<string, Task> respond)
    {
        // Prefer a live answer from the GUI's in-memory IOdooApiClient. The
        // pipe timeout is short because the extension's own
        // request_connection timeout is the outer bound.
        if (Bridge != null)
        {
            // The 500 ms limit stays below the extension's own request_connection timeout. Null
            // falls through to the disk values.
            var modernAnswer = await Bridge.RequestCredentialsAsync(TimeSpan.FromMilliseconds(500));
            if (modernAnswer != null)
            {
                // The GUI's answer is passed through StripApiKey before it is written. The disk
                // fallback below never puts the key into the response.
                await respond(StripApiKey(modernAnswer));
                return;
            }
        }

        // Fallback when GUI isn't running / older client / pipe error:
        // peek settings+credentials from disk like before. Same popup UX,
        // just not in real time.
        if (!_settings.IsConfigured || string.IsNullOrEmpty(_credentials.GetApiKey()))
        {
            await respond("{\"type\":\"connection_response\",\"connected\":false}");
        }
        else
        {
            var json = $$"""
                {
                  "type":"connection_response","connected":true,
                  "server_url":{{NmJsonHelpers.Q(_settings.ServerUrl)}},
                  "db":{{NmJsonHelpers.Q(_settings.Database)}},
                  "user_name":{{NmJsonHelpers.Q(_settings.ConnectedUserName)}}
                }
                """;
            await respond(json);
        }
    }

    /// <summary>
    /// Ensures the response written to the browser extension never contains the
    /// Odoo API key. Defence-in-depth — both response sources should already
    /// strip it, but enforcing the NM security boundary at the last step lets
    /// us catch future regressions without patching every caller.
    /// </summary>
    internal static string StripApiKey(string connectionResponseJson)
    {
        try
        {
            var node = JsonNode.Parse(connectionResponseJson);
            // A root that is not an object is re-serialized unchanged. Input that does not parse,
            // or that parses to JSON null, is returned as it came in.
            if (node is JsonObject obj && obj.ContainsKey("api_key"))
                obj.Remove("api_key");
            return node?.ToJsonString() ?? connectionResponseJson;
        }
        catch
        {
            return connectionResponseJson;
        }
    }

    private async Task HandleScreenshotRequestAsync(Func<string, Task> respond, CancellationToken ct)
    {
        // Screenshots are refused while no API key is stored.
        if (string.IsNullOrEmpty(_credentials.GetApiKey()))
        {
            await respond("{\"type\":\"screenshot_response\",\"error\":\"not_connected\"}");
            return;
        }

        var imageBytes = await _capture.CaptureJpegAsync(_settings.ScreenshotQuality, ct);

        if (imageBytes == null)
        {
            // A null capture result is reported as capture_failed rather than an empty image.
            await respond("{\"type\":\"screenshot_response\",\"error\":\"capture_failed\"}");
            return;
        }

        var b64 = Convert.ToBase64String(imageBytes);
        // The "o" format gives a round-trip ISO 8601 UTC timestamp.
        var ts  = DateTimeOffset.UtcNow.ToString("o");
        await respond($"{{\"type\":\"screenshot_response\",\"image\":\"{b64}\",\"source\":\"desktop_capture\",\"timestamp\":\"{ts}\"}}");
    }

    private async Task HandleStartTourRecordingAsync(JsonNode msg, Func<string, Task> respond, CancellationToken ct)
    {
        // A missing session_id gets a new GUID, which is echoed back so the extension learns it.
        var sessionId = msg["session_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString();
        var odooTabUrl = msg["odoo_tab_url"]?.GetValue<string>();

        if (TourRecorder != null)
        {
            // An in-process TourRecorder takes precedence. The GUI is asked to record only when
            // there is none.
            TourRecorder.StartSession(sessionId, odooTabUrl, async step =>
            {
                var stepJson = JsonSerializer.Serialize(step, NmJsonContext.Default.NativeTourStep);
                await RespondAsync($"{{\"type\":\"tour_step_captured\",\"session_id\":{NmJsonHelpers.Q(sessionId)},\"step\":{stepJson}}}", ct);
            });
        }
        else if (Bridge != null)
        {
            await Bridge.SendStartTourRecordingAsync(sessionId, odooTabUrl);
        }

        await respond("{\"type\":\"tour_recording_started\",\"session_id\":" + NmJsonHelpers.Q(sessionId) + "}");
    }

    /// <summary>
    /// Forwards a completed recording from the Odoo extension to the GUI process via named pipe.
    /// The GUI is not NM-connected and cannot process this message directly.
    /// </summary>
    private async Task HandleTourExportReadyAsync(JsonNode msg, CancellationToken ct)
    {
        // A missing or JSON-null payload gives null here and the message is dropped.
        var payload = msg["payload"]?.ToJsonString();
        if (string.IsNullOrEmpty(payload))
        {
            _logger.LogWarning("tour_export_ready: missing payload — dropping");
            return;
        }

        if (Bridge != null)
            await Bridge.SendTourExportReadyAsync(payload, ct);
        else
            _logger.LogWarning("tour_export_ready: no bridge — cannot forward to GUI");

        _logger.LogInformation("tour_export_ready: forwarded to GUI process via named pipe");
    }

    private void HandleFocusTourComposer(JsonNode msg)
    {
        int? tourId = msg["tour_id"]?.GetValue<int?>();
        Bridge?.SendFocusTourComposer(tourId);
    }

    private async Task HandleQueryComposerStateAsync(Func<string, Task> respond)
    {
        // Without a bridge this reports a closed composer without asking.
        bool open = Bridge is not null && await Bridge.RequestComposerStateAsync(TimeSpan.FromMilliseconds(500));
        await respond("{\"type\":\"composer_state\",\"is_open\":" + (open ? "true" : "false") + "}");
    }

    private void HandleStartDictation(JsonNode msg, CancellationToken ct)
    {
        var lang = msg["lang"]?.GetValue<string>() ?? "en-US";

        if (Bridge == null)
        {
            _ = RespondAsync("{\"type\":\"dictation_error\",\"error\":\"gui_not_running\"}", ct);
            return;
        }

        Bridge.SendStartDictationAsync(lang);

        // Nothing executes the command while MelbeNor is down. Give the GUI a
        // moment to flip the button to 'listening'; if dictation_started never
        // arrives, tell the extension instead of leaving it waiting at
        // listening=false where the toggle-off-while-loading race lives.
        _dictationStartCts?.Cancel();
        var cts = new CancellationTokenSource();
        _dictationStartCts = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(600, cts.Token); }
            catch (OperationCanceledException) { return; }      // GUI answered in time
            // The token is checked again after the 600 ms delay in case dictation_started arrived
            // just as the delay ended.
            if (!cts.IsCancellationRequested)
                await RespondAsync("{\"type\":\"dictation_error\",\"error\":\"gui_not_running\"}", ct);
        }, ct);
    }

    private async Task HandleChatSubscribeAsync(JsonNode msg)
    {
        var ch = msg["channel_id"]?.GetValue<int>();
        if (ch is null) return;
        // Without a configured API, a negative ack is sent and the bus client is not created.
        if (!_api.IsConfigured)
        {
            await EmitBusEventAsync(new OdooBusEvent(BusEventKind.SubscribeAck, ch.Value, Ok: false, Error: "not_connected"));
            return;
        }
        await Bus.SubscribeAsync(ch.Value);
    }

    /// <summary>
    /// Any other kind of event is ignored.
    /// </summary>
    private Task EmitBusEventAsync(OdooBusEvent e) => e.Kind switch
    {
        BusEventKind.ChatEvent =>
            RespondAsync(e.AfterId is { } a
                ? $"{{\"type\":\"chat_event\",\"channel_id\":{e.ChannelId},\"after_id\":{a}}}"
                : $"{{\"type\":\"chat_event\",\"channel_id\":{e.ChannelId}}}", _hostCt),
        BusEventKind.SubscribeAck =>
            RespondAsync(e.Error is null
                ? $"{{\"type\":\"chat_subscribe_ack\",\"channel_id\":{e.ChannelId},\"ok\":{(e.Ok ? "true" : "false")}}}"
                : $"{{\"type\":\"chat_subscribe_ack\",\"channel_id\":{e.ChannelId},\"ok\":{(e.Ok ? "true" : "false")},\"error\":{NmJsonHelpers.Q(e.Error)}}}", _hostCt),
        BusEventKind.BusState =>
            RespondAsync($"{{\"type\":\"chat_bus_state\",\"connected\":{(e.Connected ? "true" : "false")}}}", _hostCt),
        // The backend's stream event on this browser's bus channel, relayed as is.
        BusEventKind.ClaudeStream =>
            RespondAsync($"{{\"type\":\"claude_stream_event\",\"payload\":{e.Payload?.ToJsonString() ?? "null"}}}", _hostCt),
        _ => Task.CompletedTask,
    };

    // The browser relays a single Odoo request through here and the desktop
    // app makes the call. The reply comes back as an unsolicited
    // odoo_api_response keyed on the same requestId.
    private async Task HandleOdooApiRequestAsync(JsonNode node, CancellationToken ct)
    {
        var requestId = node["requestId"]?.GetValue<string>() ?? string.Empty;
        var method    = node["method"]?.GetValue<string>()    ?? "GET";
        var endpoint  = node["endpoint"]?.GetValue<string>();
        if (string.IsNullOrEmpty(endpoint))
        {
            await ProxyError(0, "invalid_endpoint");
            return;
        }

        var bodyNode = node["body"];
        // Treat JSON null the same as missing.
        if (bodyNode is JsonValue jv && jv.TryGetValue<object?>(out var asObj) && asObj is null)
            bodyNode = null;

        OdooProxyResult result;
        try
        {
            result = await _api.ProxyAsync(endpoint, method, bodyNode, ct);
        }
        catch (Exception ex)
        {
            await ProxyError(0, ex.Message);
            return;
        }

        // A rejected key is reported to the GUI, and the response is still sent to the browser.
        if (result.KeyRejected)
            Bridge?.SendAuthRejectedAsync();

        // These two errors mean no HTTP call was made, so a bare error is returned without status
        // or body. Every other failure still carries status and body.
        if (!result.Ok && result.Status == 0 &&
            result.Error is "invalid_endpoint" or "not_connected")
        {
            await ProxyError(0, result.Error);
            return;
        }

        // Build the response in a single pass. Avoid StringBuilder.Replace on
        // already-escaped JSON (it would corrupt backslashes and quotes).
        var bodyJson  = string.IsNullOrEmpty(result.BodyJson) ? "null" : result.BodyJson;
        var okLiteral = result.Ok ? "true" : "false";
        var sb = new StringBuilder();
        sb.Append("{\"type\":\"odoo_api_response\",\"requestId\":")
          .Append(NmJsonHelpers.Q(requestId));
        sb.Append(",\"ok\":").Append(okLiteral);
        sb.Append(",\"status\":").Append(result.Status);

        // A body that parses is embedded as JSON. Anything else is sent as a quoted string.
        if (IsWellFormedJson(bodyJson))
            sb.Append(",\"body\":").Append(bodyJson);
        else
            sb.Append(",\"body\":").Append(NmJsonHelpers.Q(bodyJson));

        if (result.Error is not null)
            sb.Append(",\"error\":").Append(NmJsonHelpers.Q(result.Error));

        sb.Append('}');
        await RespondAsync(sb.ToString(), ct);

        // A status of 0 means no HTTP response was received.
        async Task ProxyError(int status, string error)
        {
            await RespondAsync(
                $"{{\"type\":\"odoo_api_response\",\"requestId\":{NmJsonHelpers.Q(requestId)},\"ok\":false,\"status\":{status},\"error\":{NmJsonHelpers.Q(error)}}}", ct);
        }
    }

    /// <summary>Strict check so a malformed body doesn't reach callers as raw text wearing a JSON hat.</summary>
    private static bool IsWellFormedJson(string s)
    {
        try { JsonNode.Parse(s); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Begin a per-step tour push. Renderer has its own serial queue assigning
    /// pushId; we just create the directory and ack with pushId echoed.
    /// </summary>
    private async Task HandleTourRecordBeginAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        // The pushId becomes a directory name under IncomingDir, so it has to pass the same
        // validation as a shotId.
        if (string.IsNullOrEmpty(pushId) || !TourLocalStore.IsValidShotId(pushId))
        {
            await respond("{\"type\":\"tour_record_begin_ack\",\"ok\":false,\"error\":\"missing_push_id\"}");
            return;
        }

        var pushDir = Path.Combine(IncomingDir, pushId);
        try { Directory.CreateDirectory(Path.Combine(pushDir, "originals")); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "tour_record_begin: could not create incoming dir");
            await respond("{\"type\":\"tour_record_begin_ack\",\"ok\":false,\"error\":\"io_error\"}");
            return;
        }

        // A repeated begin with the same pushId resets its written-shot set, so every shot is
        // written again.
        lock (_pushLock)
        {
            _activePushDirs[pushId] = pushDir;
            _writtenShots[pushId] = new HashSet<string>();
        }

        _logger.LogInformation("tour_record_begin: pushId={PushId} ready", pushId);
        await respond($"{{\"type\":\"tour_record_begin_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":true}}");
    }

    /// <summary>
    /// Per-step push: image bytes inline + metadata. The screenshot is
    /// persisted JPEG→PNG and the step is acked so the renderer's serial
    /// queue can send the next one.
    /// </summary>
    private async Task HandleTourRecordStepAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        var step   = msg["step"];
        var shotId = step?["shotId"]?.GetValue<string>();
        if (string.IsNullOrEmpty(pushId) || step == null || string.IsNullOrEmpty(shotId))
        {
            _logger.LogWarning("tour_record_step: malformed message");
            return;
        }
        if (!TourLocalStore.IsValidShotId(shotId))
        {
            await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":false,\"error\":\"invalid_shot_id\"}}");
            return;
        }

        string? pushDir;
        // With an unknown pushId the screenshot is skipped, but the step is still acked ok:true so
        // the renderer queue keeps moving.
        lock (_pushLock) { _activePushDirs.TryGetValue(pushId, out pushDir); }

        // Screenshot travels as base64 in the message body (no separate fetch needed).
        var b64 = msg["screenshot_b64"]?.GetValue<string>();
        // Invalid base64 is only logged inside WriteScreenshotAsync, and this step is still acked.
        if (!string.IsNullOrEmpty(b64) && pushDir != null)
        {
            await WriteScreenshotAsync(b64, shotId, pushId, pushDir);
        }

        // Per-step ack — renderer's serial queue waits for this before next step.
        var stepRef = step["stepClientId"]?.GetValue<string>() ?? string.Empty;
        await respond(
            $"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"stepRef\":{NmJsonHelpers.Q(stepRef)},\"ok\":true}}");
    }

    /// <summary>
    /// Overwrite a shot's original PNG (e.g. after the user drags a shot).
    /// Unlike tour_record_step, this does NOT deduplicate — the file on disk
    /// is replaced with the latest base64 from the renderer.
    /// </summary>
    private async Task HandleTourRecordShotUpdateAsync(JsonNode msg, Func<string, Task> respond)
    {
        var pushId = msg["pushId"]?.GetValue<string>();
        var shotId = msg["shotId"]?.GetValue<string>();
        var b64    = msg["screenshot_b64"]?.GetValue<string>();
        if (string.IsNullOrEmpty(pushId) || string.IsNullOrEmpty(shotId) || string.IsNullOrEmpty(b64))
        {
            _logger.LogWarning("tour_record_shot_update: malformed message");
            return;
        }
        // An invalid shotId on an update is dropped without any ack.
        if (!TourLocalStore.IsValidShotId(shotId)) return;

        string? pushDir;
        lock (_pushLock) { _activePushDirs.TryGetValue(pushId, out pushDir); }
        if (pushDir == null) return;

        await WriteScreenshotAsync(b64, shotId, pushId, pushDir, isUpdate: true);
        await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"shotId\":{NmJsonHelpers.Q(shotId)},\"ok\":true}}");
    }

    /// <summary>
    /// Stop signal — push is complete. Write metadata.json and forward the
    /// push to the GUI. Only a known pushId is finalized.
    /// </summary>
    private async Task HandleTourRecordFinalizeAsync(JsonNode msg, Func<string, Task> respond, CancellationToken ct)
    {
        var pushId = msg["pushId"]?.GetValue<string>();

        string? pushDir;
        lock (_pushLock)
        {
            // pushId is checked for null first because Dictionary.TryGetValue throws on a null
            // key.
            pushDir = pushId is not null && _activePushDirs.TryGetValue(pushId, out var d) ? d : null;
        }

        if (string.IsNullOrEmpty(pushId) || pushDir == null)
        {
            await respond($"{{\"type\":\"tour_record_ack\",\"ok\":false,\"error\":\"unknown_push_id\"}}");
            return;
        }

        // A missing or non-array steps value becomes an empty list.
        var steps = msg["steps"] as JsonArray ?? new JsonArray();
        var meta = msg["tourMeta"];

        var pushMetadata = new JsonObject
        {
            ["pushId"]      = pushId,
            ["url"]         = msg["startUrl"]?.GetValue<string>() ?? string.Empty,
            ["name"]        = meta?["name"]?.GetValue<string>() ?? string.Empty,
            ["summary"]     = meta?["summary"]?.GetValue<string>() ?? string.Empty,
            ["description"] = meta?["description"]?.GetValue<string>() ?? string.Empty,
            ["steps"]       = steps.DeepClone(),
        };

        try
        {
            // Atomic write for metadata.json
            var metaPath = Path.Combine(pushDir, "metadata.json");
            // Writing to a temp file and then moving it means a reader of the push dir never sees
            // a half-written metadata.json. If the write fails, it is logged and the push is still
            // forwarded.
            var tmp = metaPath + ".tmp";
            await File.WriteAllTextAsync(tmp, pushMetadata.ToJsonString(), ct);
            File.Move(tmp, metaPath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "tour_record_finalize: failed to write metadata.json");
        }

        if (Bridge != null)
            await Bridge.SendTourPushReadyAsync(pushId, pushDir, ct);
        else
            _logger.LogWarning("tour_record_finalize: no bridge — cannot forward to GUI");

        // The push is forgotten only after forwarding. Later steps or shot updates for this pushId
        // then find no dir, and a repeated finalize gets unknown_push_id.
        lock (_pushLock)
        {
            _activePushDirs.Remove(pushId);
            _writtenShots.Remove(pushId);
        }

        _logger.LogInformation("tour_record_finalize: pushId={PushId} forwarded to GUI", pushId);
        await respond($"{{\"type\":\"tour_record_ack\",\"pushId\":{NmJsonHelpers.Q(pushId)},\"ok\":true}}");
    }

    /// <summary>
    /// Persist JPEG bytes from a step's screenshot. Converts JPEG → PNG for
    /// downstream renditions stage (CALDAFEN rendition pipeline reads PNG path).
    ///
    /// <paramref name="isUpdate"/> bypasses the per-step dedup check so that
    /// a shot-update message (post-drag re-grab) always overwrites the file
    /// even though the shotId already exists.
    /// </summary>
    private async Task WriteScreenshotAsync(string b64, string shotId, string pushId, string pushDir, bool isUpdate = false)
    {
        lock (_pushLock)
        {
            // Plain step pushes skip shots already written. Updates always rewrite the file.
            if (!isUpdate && _writtenShots.TryGetValue(pushId, out var seen) && seen.Contains(shotId))
                return;
        }

        byte[] jpegBytes;
        try { jpegBytes = Convert.FromBase64String(b64); }
        catch
        {
            _logger.LogWarning("writeScreenshot: invalid base64 for shotId={ShotId}", shotId);
            return;
        }

        var originalsDir = Path.Combine(pushDir, "originals");
        var dest = Path.Combine(originalsDir, shotId + ".png");
        var fullDest = Path.GetFullPath(dest);
        // The resolved path must stay under originals. This is an ordinal prefix check on the full
        // paths.
        if (!fullDest.StartsWith(Path.GetFullPath(originalsDir), StringComparison.Ordinal))
        {
            _logger.LogError("writeScreenshot: path traversal blocked for shotId={ShotId}", shotId);
            return;
        }

        try
        {
            // JPEG → PNG via System.Drawing.
            var pngBytes = JpegToPng(jpegBytes);
            // The temp file plus move replaces the PNG in a single step, including when a shot
            // update overwrites an existing file.
            var tmp = fullDest + ".tmp";
            await File.WriteAllBytesAsync(tmp, pngBytes);
            File.Move(tmp, fullDest, overwrite: true);

            // A shot is marked written only after the PNG is in place, so if decoding or writing
            // fails, the same shotId can be sent again. The set is recreated if it is missing.
            lock (_pushLock)
            {
                if (!_writtenShots.TryGetValue(pushId, out var seen2))
                    _writtenShots[pushId] = seen2 = new HashSet<string>();
                seen2.Add(shotId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "writeScreenshot: failed for shotId={ShotId}", shotId);
        }
    }

    /// <summary>Convert JPEG bytes → PNG bytes via System.Drawing on a memory stream.</summary>
    private static byte[] JpegToPng(byte[] jpeg)
    {
        using var src = new MemoryStream(jpeg);
        // Bitmap decodes any format GDI+ recognises, not only JPEG. Undecodable bytes throw, and
        // WriteScreenshotAsync catches and logs that. System.Drawing.Common runs only on Windows
        // in .NET 8.
        using var bmp = new Bitmap(src);
        using var dst = new MemoryStream();
        bmp.Save(dst, ImageFormat.Png);
        return dst.ToArray();
    }

    private void TryLaunchUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to launch URL {Url}", url);
        }
    }
}
