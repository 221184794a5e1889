using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

/// <summary>
/// GET /v1/projects response.
/// </summary>
internal sealed record DrawingProjectsResponse(
    [property: JsonPropertyName("projects")] List<DrawingProject> Projects
);

/// <summary>One entry of <see cref="DrawingChangesResponse.Superseded"/>.</summary>
internal sealed record SupersededSheet(
    [property: JsonPropertyName("sheet_revision_id")] int SheetRevisionId,
    [property: JsonPropertyName("superseded_by")] int? SupersededBy
);

/// <summary>GET /v1/drawings/changes response.</summary>
internal sealed record DrawingChangesResponse(
    [property: JsonPropertyName("project_id")] int ProjectId,
    [property: JsonPropertyName("generated_at")] string GeneratedAt,
    [property: JsonPropertyName("added")] List<DrawingSheet> Added,
    [property: JsonPropertyName("superseded")] List<SupersededSheet> Superseded
)
{
    /// <summary>True when there is nothing to apply.</summary>
    [JsonIgnore]
    public bool IsEmpty => (Added?.Count ?? 0) == 0 && (Superseded?.Count ?? 0) == 0;
}

/// <summary>
/// Helpers for walking the paged current-set feed. Feeds carry <c>total</c> and the set
/// endpoint pages with <c>offset</c>; these keep the offset arithmetic out of the I/O.
/// </summary>
internal static class CurrentSetPaging
{
    /// <summary>The server's page size.</summary>
    public const int PageSize = 200;

    /// <summary>
    /// The offset of the next page, or null once every sheet has been fetched. Null too when
    /// the feed never announced a total (<c>total == null</c>) — a bare response from an old
    /// server — or when a page came back empty (the server ran out of rows).
    /// </summary>
    public static int? NextOffset(IReadOnlyList<CurrentSetResponse> pages)
    {
        // A missing total, or no pages yet, leaves total at 0; the next check then ends paging
        // once any page has arrived, so a feed without a total is read as a single page.
        int total = pages.Count > 0 && pages[0].Total is { } t ? t : default;
        // With no pages fetched yet this returns null, even though a first page is still owed.
        if (total == default && pages.Count == 0) return null;
        int received = pages.Sum(p => p.Sheets.Count);
        // Stopping on an empty last page keeps a total that overstates the rows from looping
        // forever. Example: total 450 with pages of 200 and 200 gives received 400, so the next
        // offset is 400; a third page of 50 makes received 450 and paging ends.
        if (received >= total || pages[^1].Sheets.Count == 0) return null;
        // The offset is the count of sheets received, duplicates included, since it counts rows
        // the server has already paged past.
        return received;
    }

    /// <summary>Concatenate page sheet lists, keeping the first of any repeated revision id.</summary>
    public static CurrentSetResponse Merge(IReadOnlyList<CurrentSetResponse> pages)
    {
        // An empty list yields project 0 with an empty timestamp and no sheets, and no total.
        if (pages.Count == 0) return new CurrentSetResponse(0, string.Empty, new List<DrawingSheet>(), null);
        // HashSet.Add returns false for an id already seen, so the filter keeps only the first
        // sheet with each revision id in page order. Example: ids 1,2 then 2,3 merge to 1,2,3.
        var seen = new HashSet<int>();
        // The filter mutates seen as it runs, so the query must be materialised exactly once;
        // ToList here does that.
        var sheets = pages.SelectMany(p => p.Sheets)
            .Where(s => seen.Add(s.SheetRevisionId))
            .ToList();
        // Every field other than Sheets, total included, comes from the first page; later pages
        // only contribute sheets.
        return pages[0] with { Sheets = sheets };
    }
}

/// <summary>
/// One drawing as the server presents it. "Current" already applies the server's active
/// rules, so no client-side dedupe is needed.
/// </summary>
/// <param name="Title">Descriptive sheet title when known, else the document number.</param>
/// <param name="Sha256">May be <see cref="string.Empty"/> (unhashed legacy revision) or null
/// (a payload missing the field entirely) — both mean "no cached copy to key on, download it",
/// which is what <c>HasFile</c> is for.</param>
/// <param name="Discipline">A-plan/E-plan/M-plan group. Null from an older server —
/// <see cref="DisciplineGroup"/> falls back to classifying the document number.</param>
/// <param name="Superseded">Null from an older server; false means this is the current issue.</param>
internal sealed record DrawingSheet(
    [property: JsonPropertyName("sheet_revision_id")] int SheetRevisionId,
    [property: JsonPropertyName("document_number")]
    [property: JsonConverter(typeof(LooseStringConverter))] string DocumentNumber,
    [property: JsonPropertyName("sheet_no")]
    [property: JsonConverter(typeof(LooseStringConverter))] string SheetNo,
    [property: JsonPropertyName("revision")]
    [property: JsonConverter(typeof(LooseStringConverter))] string Revision,
    [property: JsonPropertyName("title")]
    [property: JsonConverter(typeof(LooseStringConverter))] string Title,
    [property: JsonPropertyName("sha256")]
    [property: JsonConverter(typeof(LooseStringConverter))] string Sha256,
    [property: JsonPropertyName("size")]
    [property: JsonConverter(typeof(LooseInt64Converter))] long Size,
    [property: JsonPropertyName("updated_at")]
    [property: JsonConverter(typeof(LooseStringConverter))] string UpdatedAt,
    [property: JsonPropertyName("download_url")]
    [property: JsonConverter(typeof(LooseStringConverter))] string DownloadUrl,
    [property: JsonPropertyName("viewer_path")] string ViewerPath,
    [property: JsonPropertyName("discipline")]
    [property: JsonConverter(typeof(LooseStringConverter))]
    string? Discipline = null,
    [property: JsonPropertyName("superseded")] bool? Superseded = null
)
{
    /// <summary>A cached copy exists and can be served. False for legacy revisions without
    /// an uploaded file and for a null <see cref="Sha256"/>.</summary>
    [JsonIgnore]
    public bool HasFile => !string.IsNullOrEmpty(Sha256) && !string.IsNullOrEmpty(DownloadUrl);

    /// <summary>
    /// The A/E/M group. Trusts the server's value whenever it was sent; older payloads do
    /// not carry one, so the document number is classified instead.
    /// </summary>
    [JsonIgnore]
    public string DisciplineGroup
        => string.IsNullOrWhiteSpace(Discipline) ? DrawingDiscipline.Infer(DocumentNumber) : Discipline.Trim();

    /// <summary>Composite number for grid columns that cannot fit document + sheet separately.</summary>
    [JsonIgnore]
    public string DisplayNumber => string.IsNullOrEmpty(SheetNo) ? DocumentNumber : $"{DocumentNumber} · {SheetNo}";
}

/// <summary>Request body for POST /v1/auth/web-session.</summary>
internal sealed record WebSessionRequest([property: JsonPropertyName("redirect")] string Redirect);
