using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeNor.Drawings;

/// <summary>One queued markup operation, with its retry and server state.</summary>
internal sealed record MarkupOp
{
    public int Seq { get; init; }                 // the batch order
    public int SheetRevisionId { get; init; }
    public string Uuid { get; init; } = "";
    public MarkupOpKind Kind { get; init; }
    public JsonObject? Object { get; init; }
    public int? BaseVersion { get; init; }
    public MarkupOpState State { get; init; }
    public int Attempts { get; init; }
    public double NextAttemptAt { get; init; }
    public string? LastError { get; init; }
    public MarkupServerInfo? Server { get; init; }
    public string? CarriedFromUuid { get; init; }
    /// <summary>
    /// Nullable: null means the operation was not moved from another sheet revision.
    /// </summary>
    public int? RetargetFrom { get; init; }
    public double CreatedAt { get; init; }
}

internal sealed record LocalMarkup(
    int SheetRevisionId,
    string Uuid,
    JsonObject Object,
    int? ServerVersion,      // version the server holds (applied base)
    JsonObject? ServerObject);  // server's copy when held at a conflict; null while not-held

/// <summary>One response from the markups HTTP API: the status code and the parsed body.</summary>
internal sealed record MarkupHttpResult(int Status, JsonNode? Body);

internal interface IMarkupTransport
{
    Task<MarkupHttpResult> PushAsync(int sheet, JsonObject body, CancellationToken ct = default);
    Task<MarkupHttpResult> PullAsync(int sheet, string? since, CancellationToken ct = default);

    /// <summary>One PAGE of the pull, by OFFSET. offset 0 is the FULL current
    /// state; by default any other offset yields an empty page.</summary>
    Task<MarkupHttpResult> PullPageAsync(int sheet, int offset, CancellationToken ct = default)
        => offset == 0
            ? PullAsync(sheet, null, ct)
            : Task.FromResult(new MarkupHttpResult(200, new JsonObject
            {
                ["markups"] = new JsonArray(),
                ["deleted"] = new JsonArray(),
            }));
}

/// <summary>
/// One operation as the capture editor sends it.
/// </summary>
internal sealed record EditorMarkupOp(MarkupOpKind Kind, string Uuid, JsonObject Object)
{
    /// <summary>Parses one envelope item:
    /// <c>{"op":"create"|"update"|"delete","uuid":"…","object":{…}}</c>. Returns
    /// null for anything malformed.</summary>
    public static EditorMarkupOp? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // GetValue throws when uuid or op is present but is not a JSON string, so such input
        // throws rather than returning null.
        var uuid = o["uuid"]?.GetValue<string>();
        if (string.IsNullOrEmpty(uuid)) return null;
        var obj = o["object"] as JsonObject;
        // An unknown or missing op yields null, as does a create or update without an object.
        return o["op"]?.GetValue<string>() switch
        {
            "create" when obj is not null => new(MarkupOpKind.Create, uuid, obj),
            "update" when obj is not null => new(MarkupOpKind.Update, uuid, obj),
            "delete" => new(MarkupOpKind.Delete, uuid, null!),
            _ => null,
        };
    }
}

/// <summary>Result of one markup push.</summary>
internal sealed record MarkupPushReport
{
    public int Sent { get; set; }
    public int Ok { get; set; }
    public int Conflicts { get; set; }
    public int Superseded { get; set; }
    public int Rejected { get; set; }
    public bool RetryLater { get; set; }
    public bool AuthRequired { get; set; }

    public void Add(MarkupPushReport r)
    {
        // Counts add up and the two flags combine with OR, so one report can total several pushes;
        // a flag stays set once any part sets it.
        Sent += r.Sent; Ok += r.Ok; Conflicts += r.Conflicts;
        Superseded += r.Superseded; Rejected += r.Rejected;
        RetryLater |= r.RetryLater; AuthRequired |= r.AuthRequired;
    }
}
