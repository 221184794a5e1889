namespace MelbeNor.Drawings;

/// <summary>
/// Local state of the sheet annotations: the durable push outbox (an operation is
/// deleted only after the server acknowledges it, so a failed save is retried, never
/// lost), the merged copy of the server's markups, and the delta cursor.
/// <para>
/// Ordered by a monotonic sequence, so an operator's own edits replay in the order they
/// were made, and a newer edit to a marker collapses into the one still waiting.
/// </para>
/// </summary>
internal interface IMarkupOutboxStore
{
    IReadOnlyList<MarkupOp> AllOps();

    /// <summary>
    /// A new edit of a marker already waiting replaces it rather than lining up behind
    /// it: sending two intermediate versions would put an entry in the server's history
    /// for something nobody did.
    /// </summary>
    void PutOps(IEnumerable<MarkupOp> ops);

    /// <summary>
    /// Pass only acknowledged sequences. Deleting is the only way an operation leaves the outbox.
    /// </summary>
    void DeleteOps(IEnumerable<int> seqs);

    /// <summary>
    /// Each call returns a higher number than the last. That number sets the replay order.
    /// </summary>
    int NextSeq();

    IReadOnlyList<LocalMarkup> Markups(int sheet);

    LocalMarkup? Markup(int sheet, string uuid);

    void PutMarkups(IEnumerable<LocalMarkup> rows);

    /// <summary>
    /// Markups are keyed by sheet and uuid, as Markup(sheet, uuid) reads them.
    /// </summary>
    void DeleteMarkups(int sheet, IEnumerable<string> uuids);

    /// <summary>The sheet's sync cursor; null before the first pull.</summary>
    string? Cursor(int sheet);

    void SetCursor(int sheet, string since);

    void PutOps(MarkupOp op) => PutOps([op]);

    void PutMarkups(LocalMarkup row) => PutMarkups([row]);

    void DeleteOps(int seq) => DeleteOps([seq]);
}
