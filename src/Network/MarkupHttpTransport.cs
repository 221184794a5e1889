/*
 * Sends drawing-sheet markup requests to an HTTP API under /api/v1/doc_control, with every public
 * method building one request and passing it to SendAsync. SendAsync reads the token and base URL
 * through delegates on each call and adds bearer and JSON accept headers. It returns a status code
 * and an optional JSON body. Status 0 means no response was received, either because the caller is
 * not signed in or because of a transport error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelbeNor.Drawings;

namespace MelbeNor.Network;

/// <summary>
/// HTTP transport for drawing-sheet markups, authenticated with a bearer token.
/// </summary>
internal sealed class MarkupHttpTransport : IMarkupTransport
{
    /// <summary>
    /// PageSize is sent as the limit in PullPageAsync, and ContractVersion is sent by both pull
    /// methods.
    /// </summary>
    public const int PageSize = 5000;
    public const int ContractVersion = 2;

    // HttpClientHandler.UseCookies = false: no cookie container means nothing can accumulate for the
    // client lifetime; redirects are not followed.
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
    {
        // When this timeout expires, HttpClient throws TaskCanceledException while the caller's
        // token is not cancelled, so SendAsync reports it as status 0.
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly Func<string> _baseUrl;
    private readonly Func<string> _apiKey;
    private readonly Func<string> _database;
    private readonly HttpClient _http;

    /// <summary>
    /// URLs and the token are resolved at call time (not captured at construction) so a reconnect that
    /// changes the credential takes effect immediately.
    /// </summary>
    public MarkupHttpTransport(Func<string> baseUrl, Func<string> apiKey, Func<string> database, HttpClient? http = null)
    {
        _baseUrl = baseUrl;
        _apiKey = apiKey;
        _database = database;
        // Every instance built without an injected client shares the one static client.
        _http = http ?? SharedHttp;
    }

    private string Url(string path)
    {
        var url = _baseUrl().TrimEnd('/') + path;
        var db = _database();
        return string.IsNullOrEmpty(db) ? url : url + (url.Contains('?') ? "&" : "?") + "db=" + Uri.EscapeDataString(db);
    }

    private async Task<MarkupHttpResult> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var token = _apiKey();
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_baseUrl()))
        {
            // The request is never sent when the token or base URL is empty.
            return new MarkupHttpResult(0, new JsonObject { ["message"] = "Not signed in" });
        }
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? body = null;
            // An empty or whitespace body yields a null body. A body that is not JSON becomes a
            // message holding at most its first 200 characters.
            try { body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
            catch (JsonException) { body = new JsonObject { ["message"] = text.Length > 200 ? text[..200] : text }; }
            var code = (int)res.StatusCode;
            // A 3xx here means the configured URL is wrong (for example an http→https or
            // host-canonicalizing redirect); report it as 401 instead of as a server error.
            if (code is >= 300 and < 400) code = 401;
            return new MarkupHttpResult(code, body);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The catch filter converts only HTTP failures and timeouts. A cancellation requested
            // through ct is rethrown to the caller.
            return new MarkupHttpResult(0, new JsonObject { ["message"] = ex.Message });
        }
    }

    public Task<MarkupHttpResult> PushAsync(int sheet, JsonObject body, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url($"/api/v1/doc_control/sheet/{sheet}/markups"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        return SendAsync(req, ct);
    }

    public Task<MarkupHttpResult> PullPageAsync(int sheet, int offset, CancellationToken ct = default)
    {
        // One page of the listing, up to PageSize rows per page.
        var req = new HttpRequestMessage(HttpMethod.Get,
            Url($"/api/v1/doc_control/sheet/{sheet}/markups?offset={offset}&limit={PageSize}&contract_version={ContractVersion}"));
        return SendAsync(req, ct);
    }

    public Task<MarkupHttpResult> ApiAsync(string method, string path, IReadOnlyDictionary<string, string>? query = null, JsonNode? body = null, CancellationToken ct = default)
    {
        // Paths must be rooted and free of ".." and "?", because the query string is built below.
        // Rejected paths get a 400 without any request being sent.
        if (!path.StartsWith('/') || path.Contains("..") || path.Contains('?'))
        {
            return Task.FromResult(new MarkupHttpResult(400, new JsonObject { ["message"] = "Not a drawing API path." }));
        }
        // Pairs are sorted by key in ordinal order and both sides are escaped. For example,
        // {b:"2", a:"x y"} becomes "?a=x%20y&b=2".
        var qs = query is { Count: > 0 }
            ? "?" + string.Join("&", query.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"))
            : "";
        // Only the exact string "POST" maps to POST, and any other method, including "post", sends
        // GET.
        var req = new HttpRequestMessage(method == "POST" ? HttpMethod.Post : HttpMethod.Get, Url($"/api/v1/doc_control{path}{qs}"));
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return SendAsync(req, ct);
    }

    public Task<MarkupHttpResult> PullAsync(int sheet, string? since, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Get,
            Url($"/api/v1/doc_control/sheet/{sheet}/markups?contract_version={ContractVersion}" + (since is null ? "" : "&since=" + Uri.EscapeDataString(since))));
        return SendAsync(req, ct);
    }
}
