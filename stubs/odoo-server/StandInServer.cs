// Stand-in for the Odoo server with the MelbeNor module (sign-in, keys, configuration, time
// tracking, tours, attachments). State lives in memory for the life of the process.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private const string KeyItem = "standin.user";

    private readonly object _gate = new();
    private readonly string _db;
    private readonly User _user = new(2, "Ana Demo", 5, "Ana Demo");
    private readonly Dictionary<string, (string Challenge, string Db)> _codes = new();
    private readonly Dictionary<string, string> _keys = new();
    private readonly Dictionary<string, string> _webSessions = new();
    private readonly List<JsonObject> _consents = [];
    private readonly Dictionary<int, byte[]> _attachments = new();
    private int _nextId = 100;

    private StandInServer(string db)
    {
        _db = db;
        SeedDrawings();
    }

    private sealed record User(int Id, string Name, int EmployeeId, string EmployeeName);

    /// <summary>The app, with its routes; <c>--db NAME</c> names the database (default "odoo").</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var server = new StandInServer(builder.Configuration["db"] ?? "odoo");
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(server.Authenticate);
        server.MapIdentity(app);
        server.MapSessions(app);
        server.MapTours(app);
        server.MapFiles(app);
        server.MapDrawings(app);
        server.MapDcr(app);
        server.MapBus(app);
        return app;
    }

    private int NextId() => Interlocked.Increment(ref _nextId);

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static IResult Error(int status, string error, string message, JsonObject? extra = null)
    {
        var body = extra ?? new JsonObject();
        body["error"] = error;
        body["message"] = message;
        return Results.Json(body, statusCode: status);
    }

    private static async Task<JsonObject> BodyAsync(HttpRequest req) =>
        await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();

    // ---------------------------------------------------------------- keys

    /// <summary>Every route but the sign-in pages, the sheet files and the bus needs a key of this database.</summary>
    private async Task Authenticate(HttpContext ctx, Func<Task> next)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (path is "/melbenor/app_login" or "/melbenor/app_exchange" or "/websocket" or "/web/session/enter"
            || path.StartsWith("/files/", StringComparison.Ordinal))
        {
            await next();
            return;
        }
        var header = ctx.Request.Headers.Authorization.ToString();
        var key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        string? db;
        lock (_gate) db = _keys.GetValueOrDefault(key);
        var askedDb = ctx.Request.Query["db"].ToString();
        if (db is null || (askedDb.Length > 0 && askedDb != db))
        {
            await Error(401, "bearer_required", "A valid API key for this database is required.").ExecuteAsync(ctx);
            return;
        }
        ctx.Items[KeyItem] = _user;
        await next();
    }

    // ---------------------------------------------------------------- sign-in, identity, configuration

    private void MapIdentity(WebApplication app)
    {
        // The browser's sign-in page: this stand-in signs the demo user in at once and sends the
        // browser back to the app with a one-time code bound to the PKCE challenge.
        app.MapGet("/melbenor/app_login", (HttpRequest req) =>
        {
            var q = req.Query;
            if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["state"]))
                return Results.BadRequest("code_challenge, code_challenge_method=S256 and state are required");
            var redirect = q["redirect_uri"].ToString();
            if (!redirect.StartsWith("caldafen-desktop://", StringComparison.Ordinal))
                return Results.BadRequest("redirect_uri must be the app's link");
            var db = string.IsNullOrEmpty(q["db"]) ? _db : q["db"].ToString();
            var code = Token();
            lock (_gate) _codes[code] = (q["code_challenge"].ToString(), db);
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(q["state"]!)}&db={Uri.EscapeDataString(db)}");
        });

        app.MapPost("/melbenor/app_exchange", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var code = (string?)body["code"] ?? "";
            var verifier = (string?)body["code_verifier"] ?? "";
            (string Challenge, string Db) issued;
            lock (_gate)
            {
                if (!_codes.Remove(code, out issued))
                    return Error(400, "invalid_grant", "This sign-in code is unknown or was already used.");
            }
            var computed = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (computed != issued.Challenge)
                return Error(400, "invalid_grant", "The code verifier does not match the challenge.");
            var key = Token();
            lock (_gate) _keys[key] = issued.Db;
            return Results.Json(new JsonObject
            {
                ["api_key"] = key, ["user_id"] = _user.Id, ["user_name"] = _user.Name,
                ["employee_id"] = _user.EmployeeId, ["employee_name"] = _user.EmployeeName, ["db"] = issued.Db,
            });
        });

        app.MapGet("/api/v1/auth/me", () => Results.Json(new JsonObject
        {
            ["user_id"] = _user.Id, ["user_name"] = _user.Name, ["employee_id"] = _user.EmployeeId,
            ["employee_name"] = _user.EmployeeName, ["company_id"] = 1,
        }));

        app.MapGet("/api/v1/config/whoami", () => Results.Json(new JsonObject
        {
            ["version"] = 1,
            ["sync"] = new JsonObject { ["files"] = new JsonObject { ["chunk_bytes"] = ChunkBytes, ["file_refs"] = new JsonArray("screenshot_sha256", "report_image_sha256") } },
        }));

        app.MapGet("/api/v1/config", (HttpRequest req) => Results.Json(new JsonObject
        {
            ["desktop_api"] = new JsonObject
            {
                ["latest_version"] = "1.0.0", ["min_supported_version"] = "1.0.0",
                ["installer_url"] = $"{req.Scheme}://{req.Host}/downloads/melbenor-setup.exe",
                ["auth_url"] = $"{req.Scheme}://{req.Host}/melbenor/app_login",
            },
            ["ai_captions"] = true,
        }));

        // No model runs here: the caption says what the image is, read from its own header.
        app.MapPost("/api/v1/ai/caption", async (HttpRequest req) =>
        {
            var image = Convert.FromBase64String((string?)(await BodyAsync(req))["image"] ?? "");
            var (format, width, height) = ImageInfo.Read(image);
            return format is null
                ? Error(422, "unreadable_image", "The image could not be read.")
                : Results.Json(new JsonObject { ["caption"] = $"Screenshot ({format}, {width} × {height} pixels)" });
        });

        app.MapGet("/api/v1/melbenor/update_channel", () =>
            Results.Json(new JsonObject { ["channel"] = "stable", ["preview_allowed"] = false }));

        app.MapPost("/api/v1/melbenor/docs_link", async (HttpRequest req) =>
        {
            var path = (string?)(await BodyAsync(req))["path"] ?? "/";
            if (!path.StartsWith('/')) return Error(400, "invalid_path", "The path must start with '/'.");
            return Results.Json(new JsonObject
            {
                ["url"] = $"https://docs.caldafen.example/enter?token={Token()}&path={Uri.EscapeDataString(path)}",
                ["expires_in"] = 60,
            });
        });

        app.MapGet("/api/v1/me/avatar", () => Results.NoContent());

        app.MapPost("/api/v1/me/consents", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var version = (int?)body["version"];
            var purpose = (string?)body["purpose"];
            if (version is null || string.IsNullOrEmpty(purpose)) return Error(400, "invalid_consent", "version and purpose are required.");
            lock (_gate)
            {
                var prior = _consents.FirstOrDefault(c => (int?)c["version"] == version && (string?)c["purpose"] == purpose);
                if (prior is not null) return Results.Json(new JsonObject { ["ok"] = true, ["consent_id"] = (int?)prior["id"], ["already"] = true });
                var id = NextId();
                _consents.Add(new JsonObject { ["id"] = id, ["version"] = version, ["purpose"] = purpose, ["consent_method"] = (string?)body["consent_method"] });
                return Results.Json(new JsonObject { ["ok"] = true, ["consent_id"] = id, ["already"] = false });
            }
        });

        app.MapPost("/api/v1/attachments", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var data = Convert.FromBase64String((string?)body["data"] ?? "");
            var (format, width, height) = ImageInfo.Read(data);
            var id = NextId();
            lock (_gate) _attachments[id] = data;
            return Results.Json(new JsonObject
            {
                ["ok"] = true, ["kind"] = format is null ? "file" : "image", ["attachment_id"] = id,
                ["file_name"] = (string?)body["filename"], ["mimetype"] = format is null ? "application/octet-stream" : "image/" + format.ToLowerInvariant(),
                ["url"] = $"/web/content/{id}", ["width"] = width, ["height"] = height, ["file_size"] = data.Length,
            });
        });

        app.MapGet("/web/content/{id:int}", (int id) =>
        {
            lock (_gate)
                return _attachments.TryGetValue(id, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound();
        });

        app.MapPost("/api/v1/auth/web-session", async (HttpRequest req) =>
        {
            var redirect = (string?)(await BodyAsync(req))["redirect"] ?? "/odoo";
            if (!redirect.StartsWith('/')) return Error(400, "invalid_redirect", "The redirect must be a path on this server.");
            var token = Token();
            lock (_gate) _webSessions[token] = redirect;
            return Results.Json(new JsonObject { ["url"] = $"{req.Scheme}://{req.Host}/web/session/enter?token={token}", ["expires_in"] = 60 });
        });

        // Single use: the link signs the browser in (a session cookie, which the bus accepts) and goes on.
        app.MapGet("/web/session/enter", (HttpContext ctx, string token) =>
        {
            string? redirect;
            lock (_gate)
            {
                if (!_webSessions.Remove(token, out redirect)) return Results.Unauthorized();
                var session = Token();
                _busSessions.Add(session);
                ctx.Response.Cookies.Append("session_id", session, new CookieOptions { HttpOnly = true, Path = "/" });
            }
            return Results.Redirect(redirect);
        });
    }
}
