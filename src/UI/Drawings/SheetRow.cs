using MelbeNor.Drawings;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// One row of the drawings grid: the listed sheet, its copy on this device when that is the same
/// revision, and otherwise the other revision of the same sheet that the device holds.
/// </summary>
internal sealed record SheetRow(DrawingSheet Sheet, OfflineSheetEntry? Offline, OfflineSheetEntry? OtherRevisionOnDevice)
{
    /// <summary>The grid's on-device column: this revision, another one, or nothing.</summary>
    public string OnDeviceText => Offline is not null ? "On device"
        : OtherRevisionOnDevice is { } other ? $"Rev {other.Revision} on device" : string.Empty;

    public bool IsOnDevice => Offline is not null;
}
