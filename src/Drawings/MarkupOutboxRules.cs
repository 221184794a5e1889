using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelbeNor.Drawings;

/// Wire rules for queued markup mutations: objects sent to the server are cleaned of meta keys
/// and carry the mutation UUID as "id"; pending comments travel beside the object.
internal static class MarkupOutboxRules
{
    public static readonly HashSet<string> MetaKeys = new() { "author_id", "author_name", "status", "write_version",
        "record_id", "carried", "comment_count", "modified", "source", "locked", "stamped_at", "stamp_label",
        "value", "label", "pending_conflict" };
    public const int MaxBatch = 500;
    public const double BackoffBaseSeconds = 2, BackoffMaxSeconds = 900;
    public const string PendingComment = "pending_comment";

    /// <summary>
    /// Attempts 0 and 1 both give the 2 s base, attempt 5 gives 32 s, and the cap is 900 s. The
    /// jitter factor spans 0.8–1.2 for random in [0,1), so attempt 5 waits 25.6–38.4 s.
    /// </summary>
    public static double Backoff(int attempts, double random) =>
        Math.Min(BackoffMaxSeconds, BackoffBaseSeconds * Math.Pow(2, Math.Max(0, attempts - 1))) * (0.8 + 0.4 * random);

    /// Strip meta keys (remaining keys in ordinal order); inject id (mutation UUID, case preserved).
    public static JsonObject Clean(JsonObject obj, string? uuid = null)
    {
        var o = new JsonObject();
        // Ordinal key order makes the output independent of the input key order. Values are
        // deep-cloned because a JsonNode can belong to only one parent.
        foreach (var (k, v) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
            if (!MetaKeys.Contains(k)) o[k] = v?.DeepClone();
        // The mutation UUID overwrites any "id" already in the object.
        if (uuid != null) o["id"] = uuid;
        return o;
    }

    internal static double? Num(JsonNode? n) => n is JsonValue v
        ? (v.TryGetValue<double>(out var d) ? d : v.TryGetValue<int>(out var i) ? i :
           v.TryGetValue<long>(out var l) ? l : v.TryGetValue<JsonElement>(out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : (double?)null)
        : null;
    /// <summary>
    /// 3.0 gives 3, while 3.5 or a non-number gives null.
    /// </summary>
    internal static int? Int(JsonNode? n) { var d = Num(n); return d != null && Math.Abs(d.Value % 1) < 1e-9 ? (int)d.Value : null; }
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// Semantic content equality, key-order and number-representation insensitive
    /// (rect stored as 0.3 vs wire round-trip 0.30000001, int vs double).
    private static bool Same(JsonNode? a, JsonNode? b)
    {
        if (a == null || b == null) return a == null && b == null;
        if (a is JsonObject oa && b is JsonObject ob)
        {
            var ka = new HashSet<string>(oa.Where(p => !MetaKeys.Contains(p.Key) && p.Key != "id" && p.Key != PendingComment).Select(p => p.Key));
            var kb = new HashSet<string>(ob.Where(p => !MetaKeys.Contains(p.Key) && p.Key != "id" && p.Key != PendingComment).Select(p => p.Key));
            return ka.SetEquals(kb) && ka.All(k => Same(oa[k], ob[k]));
        }
        if (a is JsonArray aa && b is JsonArray ab) return aa.Count == ab.Count && aa.Zip(ab).All(t => Same(t.First, t.Second));
        if (a is JsonValue va && b is JsonValue vb)
        {
            var da = Num(va); var db = Num(vb);
            // The tolerance is relative to a, with a floor of 1e-6. For example, 0.3 and
            // 0.30000001 differ by 1e-8, so they count as equal.
            if (da != null && db != null) return Math.Abs(da.Value - db.Value) <= 1e-6 * Math.Max(1, Math.Abs(da.Value));
            // Strings, booleans and JSON null are compared by their serialized text.
            return va.ToJsonString() == vb.ToJsonString();
        }
        return false;
    }
    public static bool SameContent(JsonObject a, JsonObject b) => a != null && b != null && Same(a, b);

    public static JsonObject Wire(MarkupOp op)
    {
        if (op.Kind == MarkupOpKind.Comment)
            return new JsonObject { ["op"] = "comment", ["uuid"] = op.Uuid,
                ["comment_uuid"] = op.Object?["comment_uuid"]?.DeepClone(), ["body"] = op.Object?["body"]?.DeepClone() };
        var w = new JsonObject { ["op"] = op.Kind.ToString().ToLowerInvariant() };
        var obj = Clean(op.Object ?? new JsonObject(), op.Uuid);
        // The pending comment travels beside the object and never inside it. Only creates send it.
        var comment = Str(obj[PendingComment]); obj.Remove(PendingComment);
        if (op.Kind == MarkupOpKind.Create)
        {
            w["object"] = obj;
            if (op.CarriedFromUuid != null) w["carried_from_uuid"] = op.CarriedFromUuid;
            if (!string.IsNullOrEmpty(comment)) w["comment"] = comment;
        }
        else
        {
            // An op with no known base version is sent with version 0.
            w["uuid"] = op.Uuid; w["write_version"] = op.BaseVersion ?? 0;
            if (op.Kind == MarkupOpKind.Update) w["object"] = obj;
        }
        if (op.RetargetFrom is { } r) w["retarget_from_sheet_revision_id"] = r;
        return w;
    }

    /// FIFO and bounded batch: an op that is not due blocks every later op for its uuid; a later op
    /// for a uuid already in the batch that lacks base_version is deferred (never rejected client-side for it).
    public static List<MarkupOp> SelectBatch(IEnumerable<MarkupOp> ops, int sheet, double now, int max = MaxBatch)
    {
        var seen = new HashSet<string>();
        var batch = new List<MarkupOp>();
        // Ops run oldest first by Seq, and only this sheet's ops are considered, so the batch
        // keeps per-object mutation order.
        foreach (var op in ops.Where(o => o.SheetRevisionId == sheet).OrderBy(o => o.Seq))
        {
            if (batch.Count >= max) break;
            if (seen.Contains(op.Uuid)) continue;
            // Once a uuid is marked seen, every later op for it is skipped. A failed or
            // backing-off op therefore holds back its successors instead of letting them overtake
            // it.
            var due = op.State == MarkupOpState.Pending && op.NextAttemptAt <= now;
            // An op with no base version can only follow its create in a later batch, after the
            // server returns a version. A second op for the same uuid is still allowed in this
            // batch when it carries a BaseVersion.
            var needsCreate = op.Kind != MarkupOpKind.Create && op.BaseVersion == null && batch.Any(b => b.Uuid == op.Uuid);
            if (!due || needsCreate) { seen.Add(op.Uuid); continue; }
            batch.Add(op);
        }
        return batch;
    }
}
