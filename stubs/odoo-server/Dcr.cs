// Stand-in routes for the daily construction report: sites and categories, one report per site
// and date, lines and photos deduplicated by the client's uuid, and a submit that locks the report.
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private static readonly (int Id, string Name)[] Sites = [(3, "Depot"), (4, "Tower A site")];
    private static readonly (int Id, string Name, string CompleteName, int? ParentId)[] DcrCategories =
        [(1, "Works", "Works", null), (2, "Concrete", "Works / Concrete", 1), (3, "Safety", "Safety", null)];

    private sealed class Report
    {
        public int Id, SiteId;
        public required string Date;
        public string State = "draft";
        public List<JsonObject> Lines = [];
        public List<(int Id, string? ClientUuid)> Photos = [];
    }

    private readonly Dictionary<int, Report> _reports = new();

    private void MapDcr(WebApplication app)
    {
        app.MapGet("/api/v1/dcr/context", () => Results.Json(new JsonObject
        {
            ["sites"] = new JsonArray(Sites.Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["name"] = s.Name }).ToArray()),
            ["categories"] = new JsonArray(DcrCategories.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id, ["name"] = c.Name, ["complete_name"] = c.CompleteName, ["parent_id"] = c.ParentId is { } p ? p : false,
            }).ToArray()),
        }));

        app.MapGet("/api/v1/dcr/today", (int site_id, string date) =>
        {
            lock (_gate)
            {
                var report = _reports.Values.FirstOrDefault(r => r.SiteId == site_id && r.Date == date);
                return Results.Json(report is null ? new JsonObject { ["report_id"] = null, ["detail"] = null, ["lines"] = new JsonArray() } : Envelope(report));
            }
        });

        app.MapPost("/api/v1/dcr/detail", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var site = (int?)body["site_id"];
            var date = (string?)body["detail_date"];
            if (site is null || !Sites.Any(s => s.Id == site) || !DateOnly.TryParseExact(date, "yyyy-MM-dd", out _))
                return Error(400, "invalid_report", "A known site_id and a detail_date (yyyy-MM-dd) are required.");
            lock (_gate)
            {
                var report = _reports.Values.FirstOrDefault(r => r.SiteId == site && r.Date == date);
                if (report is null)
                {
                    report = new Report { Id = NextId(), SiteId = site.Value, Date = date! };
                    _reports[report.Id] = report;
                }
                return Results.Json(Envelope(report));
            }
        });

        app.MapPost("/api/v1/dcr/line", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (Draft((int?)body["detail_id"]) is not { } report) return RefuseReport((int?)body["detail_id"]);
                var uuid = (string?)body["client_uuid"];
                var line = uuid is null ? null : report.Lines.FirstOrDefault(l => (string?)l["client_uuid"] == uuid);
                var duplicate = line is not null;
                if (line is null)
                {
                    line = new JsonObject
                    {
                        ["id"] = NextId(), ["title"] = (string?)body["title"] ?? "", ["description"] = (string?)body["description"] ?? "",
                        ["activity_type"] = (string?)body["activity_type"] ?? "today", ["category_id"] = (int?)body["category_id"],
                        ["sequence"] = (int?)body["sequence"] ?? (report.Lines.Count + 1) * 10, ["client_uuid"] = uuid ?? "",
                    };
                    report.Lines.Add(line);
                }
                return Results.Json(new JsonObject { ["line_id"] = (int)line["id"]!, ["client_uuid"] = uuid ?? "", ["duplicate"] = duplicate });
            }
        });

        app.MapPost("/api/v1/dcr/line/update", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                var id = (int?)body["line_id"];
                var report = _reports.Values.FirstOrDefault(r => r.Lines.Any(l => (int)l["id"]! == id));
                if (report is null) return Error(404, "not_found", "No such line.");
                if (report.State != "draft") return Error(409, "submitted", "The report was already submitted.");
                var line = report.Lines.First(l => (int)l["id"]! == id);
                var updated = new JsonArray();
                foreach (var field in new[] { "title", "description", "activity_type", "category_id" })
                    if (body.ContainsKey(field))
                    {
                        line[field] = field == "category_id" && (int?)body[field] is 0 ? null : body[field]?.DeepClone();
                        updated.Add(field);
                    }
                return Results.Json(new JsonObject { ["line_id"] = id, ["updated"] = updated });
            }
        });

        app.MapPost("/api/v1/dcr/photo", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (Draft((int?)body["detail_id"]) is not { } report) return RefuseReport((int?)body["detail_id"]);
                var uuid = (string?)body["client_uuid"];
                var known = report.Photos.FirstOrDefault(p => uuid is not null && p.ClientUuid == uuid);
                if (known.Id != 0)
                    return Results.Json(new JsonObject { ["attachment_id"] = known.Id, ["client_uuid"] = uuid, ["duplicate"] = true });
                var id = NextId();
                _attachments[id] = Convert.FromBase64String((string?)body["data"] ?? "");
                report.Photos.Add((id, uuid));
                return Results.Json(new JsonObject { ["attachment_id"] = id, ["client_uuid"] = uuid, ["duplicate"] = false });
            }
        });

        app.MapPost("/api/v1/dcr/submit", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (Draft((int?)body["detail_id"]) is not { } report) return RefuseReport((int?)body["detail_id"]);
                if (report.Lines.Count == 0) return Error(400, "empty_report", "A report needs at least one activity.");
                report.State = "submitted";
                return Results.Json(new JsonObject { ["detail_id"] = report.Id, ["state"] = report.State });
            }
        });
    }

    private Report? Draft(int? id) => id is { } i && _reports.TryGetValue(i, out var r) && r.State == "draft" ? r : null;

    private IResult RefuseReport(int? id) => id is { } i && _reports.ContainsKey(i)
        ? Error(409, "submitted", "The report was already submitted.")
        : Error(404, "not_found", "No such report.");

    private static JsonObject Envelope(Report r) => new()
    {
        ["report_id"] = r.Id,
        ["detail"] = new JsonObject
        {
            ["id"] = r.Id, ["state"] = r.State, ["site_id"] = new JsonArray(r.SiteId, Sites.First(s => s.Id == r.SiteId).Name),
            ["detail_date"] = r.Date, ["lines"] = new JsonArray(r.Lines.Select(l => (JsonNode)l.DeepClone()).ToArray()),
        },
        ["lines"] = null,
    };
}
