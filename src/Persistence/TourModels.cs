using System.Text.Json.Serialization;

namespace MelbeNor.Persistence;

// The local SOP model. TourJsonContext writes these as camelCase metadata.json, the shape that
// SopSharePrivacy reads back and the browser host writes for a push directory.

/// <summary>One SOP on this PC: its text, its steps and the shots the steps point at.</summary>
internal sealed class TourLocalMetadata
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Description { get; set; } = "";
    public string Url { get; set; } = "";
    public int? CategoryId { get; set; }
    public List<TourTag>? Tags { get; set; }
    public List<TourLocalStep> Steps { get; set; } = new();
    public List<TourShot> Shots { get; set; } = new();
    public int? OdooTourId { get; set; }
    public bool PendingUpload { get; set; }
    public bool NeedsSync { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastModifiedAt { get; set; }
}

/// <summary>One recorded step; ShotId names the shot whose image it belongs to.</summary>
internal sealed class TourLocalStep
{
    public int Index { get; set; }
    public string DisplayType { get; set; } = "";
    public string Content { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string Run { get; set; } = "";
    public string Position { get; set; } = "";
    public string ElementInfo { get; set; } = "";
    public string StepUrl { get; set; } = "";
    public string MetaJson { get; set; } = "";
    public string AppName { get; set; } = "";
    public bool Fragile { get; set; }
    public bool InModal { get; set; }
    public bool HasOriginal { get; set; }
    public bool HasAnnotated { get; set; }
    public bool IsDirtyScreenshot { get; set; }
    public string? ScreenshotStagingId { get; set; }
    public string? ShotId { get; set; }
    public double MarkerX { get; set; } = 50;
    public double MarkerY { get; set; } = 50;
    public int? OdooStepId { get; set; }
}

/// <summary>A screenshot card or a section heading ("section", "native" or "browser").</summary>
internal sealed class TourShot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string KindRaw { get; set; } = "browser";
    public string Label { get; set; } = "";
    public string? CustomName { get; set; }
    public string Url { get; set; } = "";
    public bool HasOriginal { get; set; }
    public bool HasAnnotated { get; set; }
    public bool IsDirtyScreenshot { get; set; }
    public bool PersonalDataCheckPending { get; set; }
    public bool PersonalDataNotChecked { get; set; }
    public int? ScreenshotAttachmentId { get; set; }
    public int? AutoHiddenCount { get; set; }
    public string MarkerColorHex { get; set; } = "#FD571D";
    public double MarkerRadius { get; set; } = 18;
}

internal sealed class TourTag
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
}

internal sealed class TourSection
{
    public string Title { get; set; } = "";
}

internal sealed class TourRelatedLink
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>A tour the extension recorded in one piece (tour_export_ready).</summary>
internal sealed class TourExportPayload
{
    public string SessionUuid { get; set; } = "";
    public string? TourName { get; set; }
    public int? TourId { get; set; }
    public List<TourExportStep> Steps { get; set; } = new();
}

internal sealed class TourExportStep
{
    public string? DisplayType { get; set; }
    public string? Content { get; set; }
    public string? Trigger { get; set; }
    public string? Run { get; set; }
    public string? Position { get; set; }
    public string? ElementInfo { get; set; }
    public string? StepUrl { get; set; }
    public string? MetaJson { get; set; }
    public string? AppName { get; set; }
    public string? ScreenshotStagingId { get; set; }
    public bool? Fragile { get; set; }
    public bool? InModal { get; set; }
}

/// <summary>The metadata.json the browser host writes into a push directory.</summary>
internal sealed class PushDirMetadata
{
    public string? PushId { get; set; }
    public string Url { get; set; } = "";
    public string? Name { get; set; }
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public List<PushDirStep> Steps { get; set; } = new();
}

internal sealed class PushDirStep
{
    public string ShotId { get; set; } = "";
    public string? DisplayType { get; set; }
    public string? Content { get; set; }
    public string? Trigger { get; set; }
    public string? Run { get; set; }
    public string? Position { get; set; }
    public string? ElementInfo { get; set; }
    public string? StepUrl { get; set; }
    public string? MetaJson { get; set; }
    public string? AppName { get; set; }
    public bool? Fragile { get; set; }
    public bool? InModal { get; set; }
    public double? MarkerX { get; set; }
    public double? MarkerY { get; set; }
}
