/*
 * Converts between the embedded sheet editor's JSON page operations and the local markup outbox,
 * in both directions. EditorOps turns editor create, update and delete entries into outbox
 * operations. The Shown, CommentResult and Results methods build editor-facing JSON from local
 * rows plus outstanding operations, and they tell the caller which outbox sequences to clear and
 * how. Change tracks which markup ids disappeared between successive editor events, so the caller
 * must feed each returned Seen set back in as the next previous set. PageFile maps URL paths to
 * files under a root for serving the editor's pages.
 */
using System.IO;

namespace MelbeNor.Drawings;

/// <summary>
/// Translates between the embedded sheet editor's edits and the local markup outbox.
/// </summary>
internal static class DrawingEditorBridge
{
    public const string Host = "https://caldafen-drawing.local/";
    public const string SheetPath = "/sheet.pdf";

    /// <summary>
    /// TrimEnd keeps the join from producing a double slash even if Host is edited to lose or gain
    /// its trailing slash.
    /// </summary>
    public static string SheetUrl => Host.TrimEnd('/') + SheetPath;

    /// <summary>
    /// Prefers a top-level uuid and falls back to the serialized object's id; an empty string means
    /// neither was a string.
    /// </summary>
    public static string Uuid(System.Text.Json.Nodes.JsonNode? pageOp) =>
        MarkupOutboxRules.Str(pageOp?["uuid"]) ?? MarkupOutboxRules.Str(pageOp?["object"]?["id"]) ?? "";

    public static List<EditorMarkupOp> EditorOps(IEnumerable<System.Text.Json.Nodes.JsonNode?> pageOps)
    {
        var outOps = new List<EditorMarkupOp>();

        foreach (var pageOp in pageOps)
        {
            var uuid = Uuid(pageOp);
            // Entries without any id can't be matched to a local row, so they are dropped rather
            // than queued.
            if (uuid.Length == 0) continue;

            switch (MarkupOutboxRules.Str(pageOp?["op"]))
            {
                case "create":
                case "update":
                    // Create and update need a JSON object payload; entries whose object is
                    // missing or not an object are skipped.
                    if (pageOp?["object"] is not System.Text.Json.Nodes.JsonObject serialized)
                        continue;
                    // Cloning detaches the node from the editor's document, so later edits to
                    // either side don't leak into the queued op.
                    var obj = (System.Text.Json.Nodes.JsonObject)serialized.DeepClone();
                    if (pageOp["op"]?.GetValue<string>() == "update")
                    {
                        outOps.Add(new EditorMarkupOp(MarkupOpKind.Update, uuid, obj));
                    }
                    else
                    {
                        var note = MarkupOutboxRules.Str(pageOp?["comment"]);
                        // A creation note is carried inside the object under pending_comment;
                        // blank or whitespace notes are left out.
                        if (!string.IsNullOrWhiteSpace(note)) obj["pending_comment"] = note;
                        outOps.Add(new EditorMarkupOp(MarkupOpKind.Create, uuid, obj));
                    }
                    break;
                case "delete":
                    outOps.Add(new EditorMarkupOp(MarkupOpKind.Delete, uuid, null));
                    break;
            }
        }

        return outOps;
    }

    public static System.Text.Json.Nodes.JsonObject Shown(
        LocalMarkup row, bool busy, int? userId, string userName)
    {
        // Works on a clone so the stored row is never mutated, and the editor always sees the
        // row's uuid as its id.
        var obj = (System.Text.Json.Nodes.JsonObject)row.Object.DeepClone();
        obj["id"] = row.Uuid;
        obj.Remove("pending_conflict");

        // Busy rows, or rows with no author yet, show server-side author, status and version,
        // falling back to the current user, "open" and 0; with a null userId the author_id becomes
        // null.
        if (busy || obj["author_id"] is null)
        {
            var server = row.ServerObject;
            obj["author_id"] = (server?["author_id"]?.DeepClone())
                ?? (userId is { } id ? System.Text.Json.Nodes.JsonValue.Create(id) : null);
            obj["author_name"] = (server?["author_name"]?.DeepClone())
                ?? System.Text.Json.Nodes.JsonValue.Create(userName);
            obj["status"] = (server?["status"]?.DeepClone())
                ?? System.Text.Json.Nodes.JsonValue.Create("open");
            obj["write_version"] = row.ServerVersion ?? 0;
        }
        // The pending flag only appears while the markup has an outstanding non-comment op.
        if (busy) obj["pending"] = true;

        return obj;
    }

    public static System.Text.Json.Nodes.JsonObject WithPendingComments(
        System.Text.Json.Nodes.JsonObject o, string uuid, IEnumerable<MarkupOp> ops)
    {
        // Collects the bodies of queued comment ops for this uuid in outbox order, using "" for a
        // missing body.
        var pending = ops.Where(op => op.Kind == MarkupOpKind.Comment && op.Uuid == uuid)
            .Select(op => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(
                MarkupOutboxRules.Str(op.Object?["body"]) ?? ""))
            .ToArray();
        // Mutates and returns the same object; with no pending comments the key is left absent
        // rather than empty.
        if (pending.Length > 0) o["pending_comments"] = new System.Text.Json.Nodes.JsonArray(pending);
        return o;
    }

    /// <summary>The local rows as the editor shows them, flagged with their outstanding operations.</summary>
    public static System.Text.Json.Nodes.JsonArray Shown(
        IEnumerable<LocalMarkup> rows, IEnumerable<MarkupOp> ops, int? userId, string userName)
    {
        var opList = ops.ToList();
        // Only edits make a row busy; a queued comment alone leaves the row shown as settled.
        var busy = opList.Where(o => o.Kind != MarkupOpKind.Comment).Select(o => o.Uuid).ToHashSet();
        return new System.Text.Json.Nodes.JsonArray(rows.Select(r => (System.Text.Json.Nodes.JsonNode?)
            WithPendingComments(Shown(r, busy.Contains(r.Uuid), userId, userName), r.Uuid, opList)).ToArray());
    }

    /// <summary>Shape a comment SyncResult for the editor's comment() outcome callback.</summary>
    public static (System.Text.Json.Nodes.JsonObject Outcome, List<int> ClearSeqs) CommentResult(
        string uuid, IEnumerable<LocalMarkup> rows, IEnumerable<MarkupOp> ops, int? userId, string userName)
    {
        var opList = ops.ToList();
        var comments = opList.Where(o => o.Kind == MarkupOpKind.Comment && o.Uuid == uuid).ToList();
        var rejected = comments.Where(o => o.State == MarkupOpState.Rejected).ToList();
        if (rejected.Count > 0)
        {
            // Only the first rejection's message is reported, but every rejected comment's
            // sequence is returned for clearing.
            var message = rejected[0].Server?.Message ?? rejected[0].LastError ?? "The comment could not be added.";
            return (new System.Text.Json.Nodes.JsonObject
            {
                ["status"] = "error",
                ["message"] = message,
            }, rejected.Select(o => o.Seq).ToList());
        }

        // "ok" only once no comment op for this markup is left in the outbox; a waiting comment is reported
        // as queued.
        var outcome = new System.Text.Json.Nodes.JsonObject { ["status"] = comments.Count > 0 ? "queued" : "ok" };
        var row = rows.FirstOrDefault(r => r.Uuid == uuid);
        if (row is not null)
        {
            var busy = opList.Any(o => o.Kind != MarkupOpKind.Comment && o.Uuid == uuid);
            outcome["markup"] = WithPendingComments(Shown(row, busy, userId, userName), uuid, opList);
        }
        // Nothing is cleared on the queued or ok path; waiting comments stay in the outbox.
        return (outcome, new List<int>());
    }

    /// <summary>Shape outbox SyncResults for the editor's arrayEditsOutcome callback.</summary>
    public static (System.Text.Json.Nodes.JsonArray Results, List<(int Seq, MarkupDecision Decision)> Clear) Results(
        IEnumerable<System.Text.Json.Nodes.JsonNode?> pageOps, IEnumerable<LocalMarkup> rows,
        IEnumerable<MarkupOp> ops, int? userId, string userName)
    {
        // If rows repeat a uuid, the first one wins.
        var byUuid = rows.GroupBy(r => r.Uuid).ToDictionary(g => g.Key, g => g.First());
        var opList = ops.ToList();
        var results = new System.Text.Json.Nodes.JsonArray();
        var clear = new List<(int, MarkupDecision)>();

        foreach (var pageOp in pageOps)
        {
            var uuid = Uuid(pageOp);
            var editorOp = MarkupOutboxRules.Str(pageOp?["op"]) ?? "";
            var r = new System.Text.Json.Nodes.JsonObject { ["uuid"] = uuid, ["op"] = editorOp };
            var edits = opList.Where(o => o.Uuid == uuid && o.Kind != MarkupOpKind.Comment).ToList();
            byUuid.TryGetValue(uuid, out var row);

            // Statuses are checked in priority order: conflict, then rejected, then any queued
            // edit, then ok, so one page op yields exactly one result.
            if (edits.FirstOrDefault(o => o.State == MarkupOpState.Conflict) is { } conflict)
            {
                r["status"] = "conflict";
                if (conflict.Server?.Markup is { } server)
                {
                    // The server's copy is returned under the local uuid so the editor can replace
                    // its version in place.
                    var markup = (System.Text.Json.Nodes.JsonObject)server.DeepClone();
                    markup["id"] = uuid;
                    r["markup"] = markup;
                }
                if (conflict.Server?.WriteVersion is { } version) r["write_version"] = version;
                r["message"] = conflict.Server?.Message ?? "Someone else changed this markup meanwhile.";
                // A conflict is cleared by keeping the server version, a rejection by dismissing
                // the op.
                clear.Add((conflict.Seq, MarkupDecision.KeepServer));
                results.Add(r);
                continue;
            }
            if (edits.FirstOrDefault(o => o.State == MarkupOpState.Rejected) is { } rejected)
            {
                r["status"] = "error";
                r["message"] = rejected.Server?.Message ?? rejected.LastError ?? "The server refused this change.";
                clear.Add((rejected.Seq, MarkupDecision.Dismiss));
                results.Add(r);
                continue;
            }
            if (edits.Count > 0)
            {
                r["status"] = "queued";
                // Deletes carry no markup, and neither does a page op whose uuid has no local row.
                if (editorOp != "delete" && row is not null)
                    r["markup"] = Shown(row, true, userId, userName);
                // A superseded edit still counts as queued; it only adds a message.
                if (edits.FirstOrDefault(o => o.State == MarkupOpState.Superseded) is { } superseded)
                    r["message"] = superseded.Server?.Message ?? "This sheet has a newer revision.";
                results.Add(r);
                continue;
            }

            r["status"] = "ok";
            if (editorOp != "delete" && row is not null)
            {
                r["markup"] = Shown(row, false, userId, userName);
                // The write version is only sent once the row has a server version.
                if (row.ServerVersion is { } version) r["write_version"] = version;
            }
            results.Add(r);
        }

        return (results, clear);
    }

    /// <summary>Turn the add/overwrite event into the bridge's changed/deleted result.</summary>
    public static (System.Text.Json.Nodes.JsonObject Result, HashSet<string> Seen) Change(
        System.Text.Json.Nodes.JsonArray marks, IReadOnlySet<string> previous)
    {
        // Marks without a string id count as neither seen nor deleted. Example: previous {a, b}
        // and marks with ids b and c give deleted ["a"] and seen {b, c}.
        var seen = marks.Select(m => MarkupOutboxRules.Str(m?["id"])).OfType<string>().ToHashSet();
        // Ordinal sorting keeps the deleted list's order stable regardless of set ordering.
        var deleted = previous.Except(seen).OrderBy(s => s, StringComparer.Ordinal)
            .Select(s => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(s))
            .ToArray();
        return (new System.Text.Json.Nodes.JsonObject
        {
            ["changed"] = marks.DeepClone(),
            ["deleted"] = new System.Text.Json.Nodes.JsonArray(deleted),
        }, seen);
    }

    /// <summary>The file and content type for one URL path under the given root, or null if the path would
    /// leave it or its type is not served.</summary>
    public static (string Path, string ContentType)? PageFile(string urlPath, string root)
    {
        var parts = urlPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Empty segments vanish in Split, so "a//b" reads as "a/b"; any dot-leading segment, which
        // covers "." and "..", a backslash or a rooted segment such as a drive returns null.
        if (parts.Length == 0 || parts.Any(p => p is ".." or "." || p.StartsWith('.') || p.Contains('\\') || Path.IsPathRooted(p)))
            return null;
        // For root "/srv/ui" and urlPath "/js/app.js" this gives "/srv/ui/js/app.js" with type
        // text/javascript.
        var file = Path.Combine([root, .. parts]);
        // The extension match ignores case, so ".HTML" is served like ".html".
        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            _ => null,
        };
        // Any other extension, or none, returns null even for a path inside the root.
        return type is null ? null : (file, type);
    }
}
