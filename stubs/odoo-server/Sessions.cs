// Stand-in routes for time tracking: projects, work sessions, activity rows and screenshots.
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private sealed class WorkSession
    {
        public int Id;
        public int? ProjectId, TaskId;
        public DateTimeOffset Start;
        public DateTimeOffset? PausedAt;
        public TimeSpan Paused;
    }

    private static readonly (int Id, string Name, (int Id, string Name)[] Tasks)[] Projects =
    [
        (1, "Internal", [(11, "Meetings"), (12, "Training")]),
        (2, "Tower A", [(21, "Site survey"), (22, "Drawings review")]),
    ];

    private WorkSession? _session;
    private readonly List<JsonObject> _activity = [];
    private readonly Dictionary<string, int> _screenshots = new();

    private void MapSessions(WebApplication app)
    {
        app.MapGet("/api/v1/timesheet/projects", () => Results.Json(new JsonObject
        {
            ["projects"] = new JsonArray(Projects.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id, ["name"] = p.Name,
                ["tasks"] = new JsonArray(p.Tasks.Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["stage"] = "In Progress" }).ToArray()),
            }).ToArray()),
        }));

        app.MapPost("/api/v1/sessions/start", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (_session is not null) return Error(409, "session_running", "A session is already running.");
                _session = new WorkSession { Id = NextId(), ProjectId = (int?)body["project_id"], TaskId = (int?)body["task_id"], Start = DateTimeOffset.UtcNow };
                return Results.Json(new JsonObject { ["session_id"] = _session.Id, ["state"] = "running", ["start_time"] = _session.Start.ToString("O") });
            }
        });

        app.MapGet("/api/v1/sessions/active", () =>
        {
            lock (_gate) return Results.Json(new JsonObject { ["session"] = _session is null ? null : SessionJson(_session) });
        });

        app.MapPost("/api/v1/sessions/pause", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (_session is null || ((int?)body["session_id"] is { } id && id != _session.Id))
                    return Error(404, "no_session", "No such running session.");
                var now = DateTimeOffset.UtcNow;
                switch ((string?)body["action"] ?? "pause")
                {
                    case "pause" when _session.PausedAt is null: _session.PausedAt = now; break;
                    case "resume" when _session.PausedAt is { } at: _session.Paused += now - at; _session.PausedAt = null; break;
                    case "pause" or "resume": break;
                    default: return Error(400, "invalid_action", "The action must be pause or resume.");
                }
                return Results.Json(new JsonObject { ["session_id"] = _session.Id, ["state"] = _session.PausedAt is null ? "running" : "paused" });
            }
        });

        app.MapPost("/api/v1/sessions/stop", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            lock (_gate)
            {
                if (_session is null || ((int?)body["session_id"] is { } id && id != _session.Id))
                    return Error(404, "no_session", "No such running session.");
                var end = _session.PausedAt ?? DateTimeOffset.UtcNow;
                var duration = (end - _session.Start - _session.Paused).TotalHours;
                var stopped = _session;
                _session = null;
                return Results.Json(new JsonObject { ["session_id"] = stopped.Id, ["state"] = "stopped", ["duration"] = Math.Round(duration, 4), ["timesheet_id"] = NextId() });
            }
        });

        app.MapPost("/api/v1/activity", async (HttpRequest req) =>
        {
            var rows = (await BodyAsync(req))["activity"] as JsonArray ?? [];
            lock (_gate) _activity.AddRange(rows.OfType<JsonObject>().Select(r => (JsonObject)r.DeepClone()));
            return Results.Json(new JsonObject { ["ok"] = true, ["inserted"] = rows.Count });
        });

        // A replay of the same capture (same local session and moment) is recognised, not stored twice.
        app.MapPost("/api/v1/screenshots", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            if (string.IsNullOrEmpty((string?)body["image_b64"])) return Error(400, "missing_image", "image_b64 is required.");
            var key = $"{(string?)body["session_local_id"]}|{(string?)body["occurred_at"]}";
            lock (_gate)
            {
                var duplicate = _screenshots.TryGetValue(key, out var id);
                if (!duplicate) _screenshots[key] = id = NextId();
                return Results.Json(new JsonObject { ["ok"] = true, ["attachment_id"] = id, ["duplicate"] = duplicate });
            }
        });

        // What this server has been sent, for a person or a test to look at.
        app.MapGet("/api/v1/activity", () =>
        {
            lock (_gate) return Results.Json(new JsonObject { ["activity"] = new JsonArray(_activity.Select(a => (JsonNode)a.DeepClone()).ToArray()), ["screenshots"] = _screenshots.Count });
        });
    }

    private JsonObject SessionJson(WorkSession s)
    {
        var project = Projects.FirstOrDefault(p => p.Id == s.ProjectId);
        return new JsonObject
        {
            ["session_id"] = s.Id, ["state"] = s.PausedAt is null ? "running" : "paused",
            ["project_id"] = s.ProjectId, ["project_name"] = project.Name,
            ["task_id"] = s.TaskId, ["task_name"] = project.Tasks?.FirstOrDefault(t => t.Id == s.TaskId).Name,
            ["start_time"] = s.Start.ToString("O"), ["pause_time"] = s.PausedAt?.ToString("O"),
            ["total_paused_seconds"] = (int)s.Paused.TotalSeconds,
        };
    }
}
