// Stand-in routes for SOP tours: categories, tags, create, update, list, fetch, delete.
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private static readonly (int Id, string Name, int? ParentId)[] Categories =
        [(1, "Sales", null), (2, "Quotes", 1), (3, "Invoicing", 1), (4, "HR", null)];

    private readonly Dictionary<int, JsonObject> _tours = new();
    private readonly List<(int Id, string Name, int Color)> _tags = [(1, "Onboarding", 3)];

    private void MapTours(WebApplication app)
    {
        app.MapGet("/jsonrpc/sop/categories", () => Results.Json(new JsonObject
        {
            ["ok"] = true,
            ["categories"] = new JsonArray(Categories.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c.Id, ["name"] = c.Name, ["parent_id"] = c.ParentId is { } p ? new JsonArray(p, Categories.First(x => x.Id == p).Name) : false,
            }).ToArray()),
            ["message"] = null,
        }));

        app.MapGet("/jsonrpc/sop/tags", () =>
        {
            lock (_gate) return Results.Json(new JsonObject { ["ok"] = true, ["tags"] = new JsonArray(_tags.Select(t => (JsonNode)TagJson(t)).ToArray()) });
        });

        app.MapPost("/jsonrpc/sop/tags", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return Error(400, "missing_name", "A tag needs a name.");
            lock (_gate)
            {
                var tag = _tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (tag.Name is null)
                {
                    tag = (NextId(), name, (int?)body["color"] ?? _tags.Count % 12);
                    _tags.Add(tag);
                }
                return Results.Json(TagJson(tag));
            }
        });

        app.MapPost("/jsonrpc/sop/create_tour", async (HttpRequest req) => SaveTour(null, await BodyAsync(req)));

        app.MapPost("/jsonrpc/sop/update_tour/{id:int}", async (int id, HttpRequest req) =>
        {
            lock (_gate)
                if (!_tours.ContainsKey(id)) return Error(404, "not_found", "This tour does not exist.");
            return SaveTour(id, await BodyAsync(req));
        });

        app.MapGet("/jsonrpc/sop/tours", (int? limit, int? offset) =>
        {
            lock (_gate)
            {
                var page = _tours.Values.OrderByDescending(t => (string?)t["write_date"]).Skip(offset ?? 0).Take(limit ?? 50);
                return Results.Json(new JsonObject
                {
                    ["tours"] = new JsonArray(page.Select(t => (JsonNode)new JsonObject
                    {
                        ["id"] = (int)t["id"]!, ["name"] = (string?)t["name"], ["summary"] = (string?)t["summary"],
                        ["step_count"] = t["steps"]!.AsArray().Count, ["write_date"] = (string?)t["write_date"],
                    }).ToArray()),
                    ["total"] = _tours.Count,
                });
            }
        });

        app.MapGet("/jsonrpc/sop/tours/{id:int}", (int id) =>
        {
            lock (_gate)
            {
                if (!_tours.TryGetValue(id, out var tour)) return Error(404, "not_found", "This tour does not exist.");
                var fetched = (JsonObject)tour.DeepClone();
                var sequence = 0;
                foreach (var step in fetched["steps"]!.AsArray().OfType<JsonObject>())
                {
                    step["sequence"] = sequence += 10;
                    var attachment = (int?)step["screenshot_attachment_id"];
                    step["screenshot_url"] = attachment is null ? null : $"/web/content/{attachment}";
                }
                return Results.Json(fetched);
            }
        });

        app.MapPost("/jsonrpc/sop/delete_tour/{id:int}", (int id) =>
        {
            lock (_gate)
                return _tours.Remove(id) ? Results.Json(new JsonObject { ["ok"] = true }) : Error(404, "not_found", "This tour does not exist.");
        });
    }

    private static JsonObject TagJson((int Id, string Name, int Color) t) => new() { ["id"] = t.Id, ["name"] = t.Name, ["color"] = t.Color };

    /// <summary>
    /// Creates or rewrites a tour. A step's image arrives as base64, as the fingerprint of a file
    /// uploaded before (unknown ones are answered 422 file_missing), or as an attachment already
    /// held; the other steps of the same screenshot group share it.
    /// </summary>
    private IResult SaveTour(int? id, JsonObject body)
    {
        var name = ((string?)body["name"] ?? "").Trim();
        if (name.Length == 0) return Error(400, "missing_name", "A tour needs a name.");
        lock (_gate)
        {
            var steps = new JsonArray();
            var groups = new Dictionary<string, int>();
            var missing = new List<string>();
            var newAttachments = new Dictionary<int, byte[]>();
            foreach (var step in (body["steps"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var kept = (JsonObject)step.DeepClone();
                kept.Remove("screenshot_b64");
                kept.Remove("report_image_b64");
                kept.Remove("screenshot_sha256");
                kept.Remove("report_image_sha256");
                var group = (string?)step["screenshot_group"] ?? "";
                int? attachment = (int?)step["screenshot_attachment_id"];
                if ((string?)step["screenshot_b64"] is { Length: > 0 } b64)
                    newAttachments[(int)(attachment = NextId())] = Convert.FromBase64String(b64);
                else if ((string?)step["screenshot_sha256"] is { Length: > 0 } sha)
                {
                    if (CompleteFile(sha) is { } bytes) newAttachments[(int)(attachment = NextId())] = bytes;
                    else missing.Add(sha);
                }
                if (attachment is null && groups.TryGetValue(group, out var shared)) attachment = shared;
                if (attachment is { } a && group.Length > 0) groups.TryAdd(group, a);
                kept["screenshot_attachment_id"] = attachment;
                kept["step_id"] = (int?)step["step_id"] ?? NextId();
                steps.Add(kept);
            }
            if (missing.Count > 0)
                return Error(422, "file_missing", "Some screenshots have not been uploaded.", new JsonObject { ["missing"] = new JsonArray(missing.Select(m => (JsonNode)m).ToArray()) });
            foreach (var (attachmentId, bytes) in newAttachments) _attachments[attachmentId] = bytes;

            var tourId = id ?? NextId();
            _tours[tourId] = new JsonObject
            {
                ["id"] = tourId, ["name"] = name, ["summary"] = (string?)body["summary"] ?? "", ["description"] = (string?)body["description"] ?? "",
                ["category_id"] = (int?)body["category_id"], ["url"] = (string?)body["url"] ?? "", ["steps"] = steps,
                ["write_date"] = DateTimeOffset.UtcNow.ToString("O"),
            };
            return Results.Json(new JsonObject { ["tour_id"] = tourId, ["active"] = true, ["name"] = name, ["message"] = null });
        }
    }
}
