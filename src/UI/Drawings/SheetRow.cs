using MelbeNor.Drawings;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// One row of the drawings grid: the listed sheet, its copy on this device when that is the same
/// revision, and otherwise the other revision of the same sheet that the device holds.
/// </summary>
internal sealed record SheetRow(DrawingSheet Sheet, OfflineSheetEntry? Offline, OfflineSheetEntry? OtherRevisionOnDevice);
