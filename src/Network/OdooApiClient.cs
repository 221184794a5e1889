using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using MelbeNor.Dcr;
using MelbeNor.Drawings;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// The HTTP client for the Odoo server's MelbeNor module. The base address is the ServerUrl
/// setting, every call carries <c>Authorization: Bearer &lt;API key&gt;</c> and <c>db=</c> on the
/// query, bodies go through <see cref="OdooJsonContext"/>, and no cookie or redirect is followed.
/// A refused answer throws <see cref="OdooException"/> with its status and body (a 401 also
/// raises <see cref="AuthRejected"/>); network faults stay HttpRequestException or
/// TaskCanceledException.
/// </summary>
internal sealed partial class OdooApiClient : IOdooApiClient
{
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    private static readonly OdooJsonContext Json = OdooJsonContext.Default;

    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<OdooApiClient> _logger;

    public OdooApiClient(ISettingsStore settings, ICredentialStore credentials, ILogger<OdooApiClient> logger)
    {
        _settings = settings;
        _credentials = credentials;
        _logger = logger;
    }

    public event Action? AuthRejected;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.ServerUrl) && !string.IsNullOrEmpty(_credentials.GetApiKey());

    /// <summary>
    /// The form the app keeps a server address in: trimmed, https:// when no scheme is given, and
    /// no trailing slash. Blank input gives "".
    /// </summary>
    internal static string NormalizeServerUrl(string serverUrl)
    {
        var url = serverUrl.Trim();
        if (url.Length == 0) return "";
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        return url.TrimEnd('/');
    }

    // ---------------------------------------------------------------- sign-in and identity

    public async Task<ProvisionResult> ExchangeAuthCodeAsync(
        string serverUrl, string db, string code, string codeVerifier, CancellationToken ct = default)
    {
        var server = NormalizeServerUrl(serverUrl);
        using var req = new HttpRequestMessage(HttpMethod.Post, server + "/melbenor/app_exchange")
        {
            Content = Body(new TokenExchangeRequest(code, codeVerifier, db), Json.TokenExchangeRequest),
        };
        var text = await SendRawAsync(req, ct);
        var token = Parse(text, Json.TokenExchangeResponse);
        if (string.IsNullOrEmpty(token.ApiKey))
            throw new OdooException("The server did not issue a key.", null, text);
        return new ProvisionResult(token.ApiKey, token.UserName, string.IsNullOrEmpty(token.Db) ? db : token.Db, server);
    }

    public Task<AuthResponse> AuthenticateAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/auth/me", Json.AuthResponse, ct);

    public async Task<WhoAmIResponse?> GetWhoAmIAsync(CancellationToken ct = default)
    {
        try
        {
            return await GetAsync("/api/v1/config/whoami", Json.WhoAmIResponse, ct);
        }
        catch (Exception ex) when (ex is OdooException or HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogDebug(ex, "whoami failed");
            return null;
        }
    }

    public Task<ConfigResponse> GetConfigAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/config", Json.ConfigResponse, ct);

    public Task<CaptionResponse> GetCaptionAsync(string imageBase64, CancellationToken ct = default) =>
        PostAsync("/api/v1/ai/caption", new CaptionRequest(imageBase64), Json.CaptionRequest, Json.CaptionResponse, ct);

    public Task<UpdateChannelResponse> GetUpdateChannelAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/melbenor/update_channel", Json.UpdateChannelResponse, ct);

    public async Task<Uri> CreateDocsLinkAsync(string path, CancellationToken ct = default) =>
        new((await PostAsync("/api/v1/melbenor/docs_link", new DocsLinkRequest(path), Json.DocsLinkRequest, Json.DocsLinkResponse, ct)).Url);

    public async Task<byte[]?> GetAvatarAsync(CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Get, "/api/v1/me/avatar");
        using var res = await SendAsync(req, ct);
        if (res.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(res, ct);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<TermsAcceptResponse> AcceptTermsAsync(int version, string purpose, string consentMethod, CancellationToken ct = default) =>
        PostAsync("/api/v1/me/consents", new TermsAcceptRequest(version, purpose, consentMethod),
            Json.TermsAcceptRequest, Json.TermsAcceptResponse, ct);

    // ---------------------------------------------------------------- time tracking

    public Task<ProjectsResponse> GetProjectsAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/timesheet/projects", Json.ProjectsResponse, ct);

    public Task<SessionStartResponse> StartSessionAsync(int? projectId, int? taskId, string notes = "", CancellationToken ct = default) =>
        PostAsync("/api/v1/sessions/start", new SessionStartRequest(projectId, taskId, "desktop", notes),
            Json.SessionStartRequest, Json.SessionStartResponse, ct);

    public Task<ActiveSessionResponse> GetActiveSessionAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/sessions/active", Json.ActiveSessionResponse, ct);

    public Task<SessionStopResponse> StopSessionAsync(int? sessionId = null, string? notes = null, CancellationToken ct = default) =>
        PostAsync("/api/v1/sessions/stop", new SessionStopRequest(sessionId, notes), Json.SessionStopRequest, Json.SessionStopResponse, ct);

    public Task<SessionPauseResponse> PauseSessionAsync(int? sessionId = null, string action = "pause", CancellationToken ct = default) =>
        PostAsync("/api/v1/sessions/pause", new SessionPauseRequest(sessionId, action), Json.SessionPauseRequest, Json.SessionPauseResponse, ct);

    public Task<ActivityBulkResponse> UploadActivitiesAsync(List<ActivityEntry> activities, CancellationToken ct = default) =>
        PostAsync("/api/v1/activity", new ActivityBulkRequest { Entries = activities }, Json.ActivityBulkRequest, Json.ActivityBulkResponse, ct);

    public Task<ScreenshotUploadResponse> UploadScreenshotAsync(ScreenshotUploadRequest req, CancellationToken ct = default) =>
        PostAsync("/api/v1/screenshots", req, Json.ScreenshotUploadRequest, Json.ScreenshotUploadResponse, ct);

    // ---------------------------------------------------------------- tours

    public async Task<List<TourCategory>> ListTourCategoriesAsync(CancellationToken ct = default) =>
        (await GetAsync("/jsonrpc/sop/categories", Json.TourCategoryListResponse, ct)).Categories;

    public Task<RecordedTourCreateResponse> CreateRecordedTourAsync(RecordedTourCreateRequest payload, CancellationToken ct = default) =>
        PostAsync("/jsonrpc/sop/create_tour", payload, Json.RecordedTourCreateRequest, Json.RecordedTourCreateResponse, ct);

    public Task<RecordedTourCreateResponse> UpdateRecordedTourAsync(int tourId, RecordedTourCreateRequest payload, CancellationToken ct = default) =>
        PostAsync($"/jsonrpc/sop/update_tour/{tourId}", payload, Json.RecordedTourCreateRequest, Json.RecordedTourCreateResponse, ct);

    public Task<RecordedTourListResponse> ListRecordedToursAsync(int limit = 50, int offset = 0, CancellationToken ct = default) =>
        GetAsync($"/jsonrpc/sop/tours?limit={limit}&offset={offset}", Json.RecordedTourListResponse, ct);

    public Task<RecordedTourFetchResponse> GetRecordedTourAsync(int tourId, CancellationToken ct = default) =>
        GetAsync($"/jsonrpc/sop/tours/{tourId}", Json.RecordedTourFetchResponse, ct);

    public async Task<List<TourTagOption>> ListTourTagsAsync(CancellationToken ct = default) =>
        (await GetAsync("/jsonrpc/sop/tags", Json.TourTagListResponse, ct)).Tags;

    public Task<TourTagOption> CreateTourTagAsync(string name, CancellationToken ct = default) =>
        PostAsync("/jsonrpc/sop/tags", new TourTagCreateRequest { Name = name }, Json.TourTagCreateRequest, Json.TourTagOption, ct);

    public async Task DeleteRecordedTourAsync(int tourId, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, $"/jsonrpc/sop/delete_tour/{tourId}");
        await SendRawAsync(req, ct);
    }

    public Task<OdooAttachmentResponse> AttachImageAsync(string b64Data, string filename, string model, int recordId, CancellationToken ct = default) =>
        PostAsync("/api/v1/attachments", new AttachImageRequest(b64Data, filename, model, recordId),
            Json.AttachImageRequest, Json.OdooAttachmentResponse, ct);

    /// <summary>Bytes from a server-relative address, such as a tour step's screenshot_url.</summary>
    public async Task<byte[]> DownloadDataAsync(string endpoint, CancellationToken ct = default)
    {
        if (!IsServerPath(endpoint)) throw new OdooException("Not a server address.", null);
        using var req = Request(HttpMethod.Get, endpoint);
        using var res = await SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    // ---------------------------------------------------------------- drawings

    public async Task<List<DrawingProject>> GetDrawingProjectsAsync(CancellationToken ct = default) =>
        (await GetAsync("/api/v1/projects", Json.DrawingProjectsResponse, ct)).Projects;

    /// <summary>
    /// Reads the set page by page. With <paramref name="useCache"/>, a set whose first page shows
    /// the same generation and total as the copy kept on this PC is answered from that copy, and
    /// so is any open while the server cannot be reached.
    /// </summary>
    public async Task<CurrentSetResponse> GetCurrentSetAsync(int projectId, bool useCache = true, CancellationToken ct = default)
    {
        var cachePath = Path.Combine(OfflineDrawingStore.DefaultRoot(_settings.ServerUrl, _settings.Database), $"current-set-{projectId}.json");
        var pages = new List<CurrentSetResponse>();
        int? offset = 0;
        while (offset is { } next)
        {
            try
            {
                pages.Add(await GetAsync($"/api/v1/drawings/current_set?project_id={projectId}&offset={next}&limit={CurrentSetPaging.PageSize}",
                    Json.CurrentSetResponse, ct));
            }
            catch (Exception ex) when (useCache && (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
                                       && ReadCachedSet(cachePath) is { } saved)
            {
                _logger.LogInformation("Drawing set {Project} opened from the copy on this PC: {Message}", projectId, ex.Message);
                return saved;
            }
            if (pages.Count == 1 && useCache && ReadCachedSet(cachePath) is { } cached
                && cached.GeneratedAt == pages[0].GeneratedAt && cached.Total == pages[0].Total)
                return cached;
            offset = CurrentSetPaging.NextOffset(pages);
        }

        var set = CurrentSetPaging.Merge(pages);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(set, Json.CurrentSetResponse), ct);
        return set;
    }

    private static CurrentSetResponse? ReadCachedSet(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), Json.CurrentSetResponse) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    public Task<DrawingChangesResponse> GetDrawingChangesAsync(int projectId, string since, CancellationToken ct = default) =>
        GetAsync($"/api/v1/drawings/changes?project_id={projectId}&since={Uri.EscapeDataString(since)}", Json.DrawingChangesResponse, ct);

    public async Task<Uri> CreateWebSessionAsync(string redirect, CancellationToken ct = default) =>
        new((await PostAsync("/api/v1/auth/web-session", new WebSessionRequest(redirect), Json.WebSessionRequest, Json.WebSessionResponse, ct)).Url);

    /// <summary>
    /// Fetches the sheet from its own address, with no token of ours, into a temporary file, and
    /// moves it into place only when it is a PDF.
    /// </summary>
    public async Task DownloadSheetAsync(DrawingSheet sheet, string destinationPath, CancellationToken ct = default)
    {
        var url = Uri.TryCreate(sheet.DownloadUrl, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(_settings.ServerUrl.TrimEnd('/') + sheet.DownloadUrl);
        using var res = await SharedHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(res, ct);

        var temp = destinationPath + ".part";
        try
        {
            await using (var file = File.Create(temp))
                await res.Content.CopyToAsync(file, ct);
            var head = new byte[5];
            await using (var check = File.OpenRead(temp))
                if (await check.ReadAtLeastAsync(head, 5, throwOnEndOfStream: false, ct) < 5 || Encoding.ASCII.GetString(head) != "%PDF-")
                    throw new OdooException("The sheet that arrived is not a PDF.", (int)res.StatusCode);
            File.Move(temp, destinationPath, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    // ---------------------------------------------------------------- resumable uploads

    public Task<SyncFileBeginResponse> BeginFileAsync(SyncFileBeginRequest request, CancellationToken ct = default) =>
        SyncCallAsync(Request(HttpMethod.Post, "/api/v1/sync/file/begin", Body(request, Json.SyncFileBeginRequest)), Json.SyncFileBeginResponse, ct);

    public Task<SyncFilePutResponse> PutFileChunkAsync(string uploadId, long offset, ReadOnlyMemory<byte> chunk, CancellationToken ct = default)
    {
        var content = new ReadOnlyMemoryContent(chunk);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return SyncCallAsync(Request(HttpMethod.Put,
            $"/api/v1/sync/file/{Uri.EscapeDataString(uploadId)}?offset={offset.ToString(CultureInfo.InvariantCulture)}", content),
            Json.SyncFilePutResponse, ct);
    }

    /// <summary>Any refusal of an upload call is a <see cref="SyncFileException"/> with its error body.</summary>
    private async Task<T> SyncCallAsync<T>(HttpRequestMessage req, JsonTypeInfo<T> type, CancellationToken ct)
    {
        using (req)
        using (var res = await SendAsync(req, ct))
        {
            var text = await res.Content.ReadAsStringAsync(ct);
            if (res.IsSuccessStatusCode) return Parse(text, type);
            SyncErrorBody? body = null;
            try { body = JsonSerializer.Deserialize(text, Json.SyncErrorBody); }
            catch (JsonException) { }
            throw new SyncFileException((int)res.StatusCode, body);
        }
    }

    // ---------------------------------------------------------------- daily report

    public Task<DcrContextResponse> GetDcrContextAsync(CancellationToken ct = default) =>
        GetAsync("/api/v1/dcr/context", Json.DcrContextResponse, ct);

    public Task<DcrDetailEnvelope> GetDcrTodayAsync(int siteId, string date, CancellationToken ct = default) =>
        GetAsync($"/api/v1/dcr/today?site_id={siteId}&date={Uri.EscapeDataString(date)}", Json.DcrDetailEnvelope, ct);

    public Task<DcrDetailEnvelope> CreateDcrDetailAsync(int siteId, string detailDate, CancellationToken ct = default) =>
        PostAsync("/api/v1/dcr/detail", new DcrDetailCreateRequest(siteId, detailDate), Json.DcrDetailCreateRequest, Json.DcrDetailEnvelope, ct);

    public Task<DcrLineAddResponse> AddDcrLineAsync(DcrLineAddRequest request, CancellationToken ct = default) =>
        PostAsync("/api/v1/dcr/line", request, Json.DcrLineAddRequest, Json.DcrLineAddResponse, ct);

    public Task<DcrLineUpdateResponse> UpdateDcrLineAsync(DcrLineUpdateRequest request, CancellationToken ct = default) =>
        PostAsync("/api/v1/dcr/line/update", request, Json.DcrLineUpdateRequest, Json.DcrLineUpdateResponse, ct);

    public Task<DcrPhotoUploadResponse> UploadDcrPhotoAsync(DcrPhotoUploadRequest request, CancellationToken ct = default) =>
        PostAsync("/api/v1/dcr/photo", request, Json.DcrPhotoUploadRequest, Json.DcrPhotoUploadResponse, ct);

    public Task<DcrSubmitResponse> SubmitDcrDetailAsync(int detailId, CancellationToken ct = default) =>
        PostAsync("/api/v1/dcr/submit", new DcrSubmitRequest(detailId), Json.DcrSubmitRequest, Json.DcrSubmitResponse, ct);

    // ---------------------------------------------------------------- generic proxy

    /// <summary>
    /// Any server path for the browser extension, with this PC's key. Answers without a call when
    /// not connected or when the endpoint is not a plain server path.
    /// </summary>
    public async Task<OdooProxyResult> ProxyAsync(string endpoint, string method, JsonNode? body, CancellationToken ct = default)
    {
        if (!IsConfigured) return new OdooProxyResult(false, 0, "", "not_connected");
        if (!IsServerPath(endpoint)) return new OdooProxyResult(false, 0, "", "invalid_endpoint");

        using var req = Request(new HttpMethod(string.IsNullOrWhiteSpace(method) ? "GET" : method.ToUpperInvariant()), endpoint,
            body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        using var res = await SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        var status = (int)res.StatusCode;
        if (status == 401) AuthRejected?.Invoke();
        return res.IsSuccessStatusCode
            ? new OdooProxyResult(true, status, text, null)
            : new OdooProxyResult(false, status, text, ErrorMessage(text) ?? res.ReasonPhrase ?? "error");
    }

    private static bool IsServerPath(string endpoint) =>
        endpoint.StartsWith('/') && !endpoint.StartsWith("//", StringComparison.Ordinal)
        && !endpoint.Contains("..", StringComparison.Ordinal) && !endpoint.Contains("://", StringComparison.Ordinal);

    // ---------------------------------------------------------------- plumbing

    private async Task<T> GetAsync<T>(string path, JsonTypeInfo<T> type, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, path);
        return Parse(await SendRawAsync(req, ct), type);
    }

    private async Task<TOut> PostAsync<TIn, TOut>(string path, TIn body, JsonTypeInfo<TIn> inType, JsonTypeInfo<TOut> outType, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, path, Body(body, inType));
        return Parse(await SendRawAsync(req, ct), outType);
    }

    private static StringContent Body<T>(T body, JsonTypeInfo<T> type) =>
        new(JsonSerializer.Serialize(body, type), Encoding.UTF8, "application/json");

    /// <summary>A request to a path on the configured server, with the key and the database.</summary>
    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content = null)
    {
        var url = _settings.ServerUrl.TrimEnd('/') + path;
        var db = _settings.Database;
        if (!string.IsNullOrEmpty(db)) url += (url.Contains('?') ? "&" : "?") + "db=" + Uri.EscapeDataString(db);
        var req = new HttpRequestMessage(method, url) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.GetApiKey() ?? "");
        return req;
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await SharedHttp.SendAsync(req, ct);
    }

    /// <summary>Sends, checks the status and answers the body text.</summary>
    private async Task<string> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await SendAsync(req, ct);
        await EnsureSuccessAsync(res, ct);
        return await res.Content.ReadAsStringAsync(ct);
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var text = await res.Content.ReadAsStringAsync(ct);
        var status = (int)res.StatusCode;
        // A redirect means the address leads somewhere that wants a browser login.
        if (status is 401 or (>= 300 and < 400))
        {
            AuthRejected?.Invoke();
            throw new OdooException(ErrorMessage(text) ?? "The server refused the key.", 401, text);
        }
        throw new OdooException(ErrorMessage(text) ?? res.ReasonPhrase ?? $"Request failed ({status})", status, text);
    }

    /// <summary>Reads a plain or JSON-RPC answer; a JSON-RPC error is an OdooException without status.</summary>
    private static T Parse<T>(string text, JsonTypeInfo<T> type)
    {
        var node = JsonNode.Parse(text);
        if (node is JsonObject obj && (obj.ContainsKey("jsonrpc") || obj["error"] is JsonObject))
        {
            if (obj["error"] is { } error)
                throw new OdooException(ErrorMessage(error.ToJsonString()) ?? "The server reported an error.", null, text);
            node = obj["result"];
        }
        return node.Deserialize(type) ?? throw new OdooException("The server sent an empty answer.", null, text);
    }

    private static string? ErrorMessage(string text)
    {
        try
        {
            var node = JsonNode.Parse(text);
            var error = node?["error"];
            return Str(node?["message"]) ?? Str(error?["data"]?["message"]) ?? Str(error?["message"]) ?? Str(error);
        }
        catch (JsonException)
        {
            return null;
        }

        static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
    }
}
