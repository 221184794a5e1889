// Stand-in routes for construction drawings: projects, the current set (paged), changes since a
// cursor, the sheet files (PDFs behind their own tokens), and markups with write versions.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private sealed record Sheet(int Id, int ProjectId, string Number, string Title, string Discipline, byte[]? File, string Token, DateTimeOffset UpdatedAt);

    private sealed class Markup
    {
        public required JsonObject Object;
        public int Version;
        public long ChangedAt;
        public bool Deleted;
    }

    private readonly List<Sheet> _sheets = [];
    private readonly Dictionary<(int Sheet, string Uuid), Markup> _markups = new();
    private long _clock;

    /// <summary>Project 7 holds 230 architectural sheets, an electrical sheet filed as a PNG scan, and a link-only sheet.</summary>
    private void SeedDrawings()
    {
        var at = DateTimeOffset.UtcNow.AddDays(-1);
        for (var i = 1; i <= 230; i++)
            _sheets.Add(new Sheet(1000 + i, 7, $"A-{i}", $"Floor plan level {i}", "A", Pdf($"A-{i} Floor plan level {i}"), Token(), at));
        _sheets.Add(new Sheet(2001, 7, "E-1", "Power layout (scan)", "E", [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10], Token(), at));
        _sheets.Add(new Sheet(2002, 7, "M-1", "Ventilation (link only)", "M", null, Token(), at));
    }

    /// <summary>A one-page PDF that shows the sheet's number and title.</summary>
    private static byte[] Pdf(string text)
    {
        var stream = $"BT /F1 24 Tf 72 500 Td ({text}) Tj ET";
        return Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 842 595]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj\n" +
            $"4 0 obj<</Length {stream.Length}>>stream\n{stream}\nendstream endobj\n" +
            "5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
    }

    private static JsonObject SheetJson(Sheet s, HttpRequest req) => new()
    {
        ["sheet_revision_id"] = s.Id, ["document_number"] = s.Number, ["sheet_no"] = "1", ["revision"] = "A", ["title"] = s.Title,
        ["sha256"] = s.File is null ? false : Convert.ToHexString(SHA256.HashData(s.File)).ToLowerInvariant(),
        ["size"] = s.File?.Length ?? 0, ["updated_at"] = s.UpdatedAt.ToString("O"),
        ["download_url"] = s.File is null ? false : $"{req.Scheme}://{req.Host}/files/sheets/{s.Id}?token={s.Token}",
        ["viewer_path"] = $"/odoo/drawings/{s.Id}", ["discipline"] = s.Discipline, ["superseded"] = false,
    };

    private void MapDrawings(WebApplication app)
    {
        app.MapGet("/api/v1/projects", () =>
        {
            lock (_gate)
                return Results.Json(new JsonObject
                {
                    ["projects"] = new JsonArray(_sheets.GroupBy(s => s.ProjectId).Select(g => (JsonNode)new JsonObject
                    {
                        ["id"] = g.Key, ["name"] = "Tower A", ["dc_code"] = "TWA", ["sheet_count"] = g.Count(),
                        ["updated_at"] = g.Max(s => s.UpdatedAt).ToString("O"),
                    }).ToArray()),
                });
        });

        app.MapGet("/api/v1/drawings/current_set", (int project_id, int? offset, int? limit, HttpRequest req) =>
        {
            lock (_gate)
            {
                var all = _sheets.Where(s => s.ProjectId == project_id).OrderBy(s => s.Id).ToList();
                if (all.Count == 0) return Error(404, "not_found", "No such project.");
                var page = all.Skip(offset ?? 0).Take(Math.Clamp(limit ?? 200, 1, 200));
                return Results.Json(new JsonObject
                {
                    ["project_id"] = project_id, ["generated_at"] = all.Max(s => s.UpdatedAt).ToString("O"),
                    ["sheets"] = new JsonArray(page.Select(s => (JsonNode)SheetJson(s, req)).ToArray()), ["total"] = all.Count,
                });
            }
        });

        app.MapGet("/api/v1/drawings/changes", (int project_id, string since, HttpRequest req) =>
        {
            if (!DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var after))
                return Error(400, "invalid_since", "since must be a generated_at value.");
            lock (_gate)
            {
                var all = _sheets.Where(s => s.ProjectId == project_id).ToList();
                return Results.Json(new JsonObject
                {
                    ["project_id"] = project_id, ["generated_at"] = all.Max(s => s.UpdatedAt).ToString("O"),
                    ["added"] = new JsonArray(all.Where(s => s.UpdatedAt > after).Select(s => (JsonNode)SheetJson(s, req)).ToArray()),
                    ["superseded"] = new JsonArray(),
                });
            }
        });

        // The file address carries its own token, as a signed link does.
        app.MapGet("/files/sheets/{id:int}", (int id, string? token) =>
        {
            lock (_gate)
            {
                var sheet = _sheets.FirstOrDefault(s => s.Id == id);
                if (sheet?.File is null || sheet.Token != token) return Results.NotFound();
                return Results.Bytes(sheet.File, sheet.File[0] == '%' ? "application/pdf" : "image/png");
            }
        });

        app.MapPost("/api/v1/doc_control/sheet/{sheet:int}/markups", async (int sheet, HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (!_sheets.Any(s => s.Id == sheet)) return Error(404, "not_found", "No such sheet.");
                var results = new JsonArray();
                foreach (var op in (body["ops"] as JsonArray ?? []).OfType<JsonObject>())
                    results.Add(ApplyMarkupOp(sheet, op));
                return Results.Json(new JsonObject { ["results"] = results });
            }
        });

        app.MapGet("/api/v1/doc_control/sheet/{sheet:int}/markups", (int sheet, int? offset, int? limit, string? since) =>
        {
            lock (_gate)
            {
                var rows = _markups.Where(m => m.Key.Sheet == sheet).Select(m => m.Value).ToList();
                var body = new JsonObject { ["server_time"] = _clock.ToString(CultureInfo.InvariantCulture) };
                if (since is not null && long.TryParse(since, out var after))
                {
                    body["markups"] = new JsonArray(rows.Where(m => !m.Deleted && m.ChangedAt > after).Select(MarkupJson).ToArray());
                    body["deleted"] = new JsonArray(rows.Where(m => m.Deleted && m.ChangedAt > after).Select(m => (JsonNode)(string)m.Object["id"]!).ToArray());
                }
                else
                {
                    var live = rows.Where(m => !m.Deleted).OrderBy(m => m.ChangedAt).ToList();
                    body["markups"] = new JsonArray(live.Skip(offset ?? 0).Take(limit ?? 5000).Select(MarkupJson).ToArray());
                    body["deleted"] = new JsonArray();
                    body["total"] = live.Count;
                }
                return Results.Json(body);
            }
        });
    }

    private static JsonNode MarkupJson(Markup m)
    {
        var o = (JsonObject)m.Object.DeepClone();
        o["write_version"] = m.Version;
        return o;
    }

    /// <summary>One op against the sheet's markups: a stale write version is a conflict, a missing markup is gone.</summary>
    private JsonObject ApplyMarkupOp(int sheet, JsonObject op)
    {
        var kind = (string?)op["op"];
        var obj = op["object"] as JsonObject;
        var uuid = (string?)op["uuid"] ?? (string?)obj?["id"] ?? "";
        var result = new JsonObject { ["uuid"] = uuid };
        _markups.TryGetValue((sheet, uuid), out var current);
        if (current is { Deleted: true }) current = null;

        if (kind == "comment")
        {
            result["status"] = current is null ? "gone" : "ok";
            return result;
        }
        if (kind == "create")
        {
            if (current is not null) return Conflict(result, current);
            current = _markups[(sheet, uuid)] = new Markup { Object = (JsonObject)obj!.DeepClone(), Version = 1, ChangedAt = ++_clock };
        }
        else
        {
            if (current is null)
            {
                result["status"] = "gone";
                return result;
            }
            if ((int?)op["write_version"] != current.Version) return Conflict(result, current);
            if (kind == "delete") current.Deleted = true;
            else current.Object = (JsonObject)obj!.DeepClone();
            current.Version++;
            current.ChangedAt = ++_clock;
        }
        result["status"] = "ok";
        result["write_version"] = current.Version;
        result["markup"] = MarkupJson(current);
        return result;
    }

    private static JsonObject Conflict(JsonObject result, Markup current)
    {
        result["status"] = "conflict";
        result["write_version"] = current.Version;
        result["markup"] = MarkupJson(current);
        result["message"] = "Someone else changed this markup.";
        return result;
    }
}
