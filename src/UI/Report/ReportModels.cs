using MelbeNor.Dcr;

namespace MelbeNor.UI.Report;

/// <summary>
/// One activity line on the report — as the worker wrote it, plus whether it has reached
/// Caldafen.
/// </summary>
internal sealed record DcrLineRow(LocalDcrLine Line, string CategoryName, bool IsReadOnly)
{
    public string Title => Line.Title;
    /// <summary>
    /// Any type other than "planned", including null, shows as Today.
    /// </summary>
    public string TypeLabel => Line.ActivityType == "planned" ? "Planned" : "Today";
    /// <summary>The note as plain text for the row — not the WYSIWYG HTML.</summary>
    public string Description => Sop.HtmlFlow.StripTags(Line.Description);
    /// <summary>
    /// Measured on the stripped text, so a note holding only markup counts as empty.
    /// </summary>
    public bool HasDescription => Description.Length > 0;
    public bool HasCategory => !string.IsNullOrEmpty(CategoryName);

    public string SyncState => Line.SyncStatus;
    /// <summary>
    /// Any status besides synced or error reads as waiting.
    /// </summary>
    public string StatusText => Line.SyncStatus switch
    {
        "synced" => "Sent",
        "error" => "Not sent: " + (Line.LastError ?? "Caldafen refused it."),
        _ => "Waiting to send",
    };

    public bool CanEdit => !IsReadOnly;

    /// <summary>A line can be removed while it hasn't been sent, or after Caldafen refused it.</summary>
    public bool CanRemove => !IsReadOnly
        && (Line.OdooId is null || Line.SyncStatus == "error");

    /// <summary>
    /// Keys on OdooId alone, so a refused line that was sent before gets the "drop this change"
    /// wording.
    /// </summary>
    public string RemoveTip => Line.OdooId is null
        ? "Remove — this activity hasn't been sent yet"
        : "Drop this change — the activity stays on the report as Caldafen has it";
}

/// <summary>One activity photo, as thumbnails on the report.</summary>
internal sealed record DcrPhotoRow(LocalDcrPhoto Photo, bool IsReadOnly)
{
    public string Path => Photo.LocalPath;
    public string SyncState => Photo.SyncStatus;
    public string StatusText => Photo.SyncStatus switch
    {
        "synced" => "Sent",
        "error" => "Not sent: " + (Photo.LastError ?? "Caldafen refused it."),
        _ => "Waiting to send",
    };
    /// <summary>
    /// Unlike a line, a photo can't be removed once it has an attachment id, even after an error.
    /// </summary>
    public bool CanRemove => !IsReadOnly && Photo.OdooAttachmentId is null;
}

/// <summary>
/// The fields of a report line the worker is building — activity type, title, the note,
/// and the category the planner put it under. The description rides as the WYSIWYG's HTML.
/// </summary>
internal sealed record ActivityDraft(string ActivityType, string Title, string DescriptionHtml, int? CategoryId);
