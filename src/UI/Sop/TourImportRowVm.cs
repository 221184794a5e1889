/*
 * Wraps one recorded tour list entry for display in an import sheet, exposing formatted labels and
 * a bindable selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelbeNor.Network;

namespace MelbeNor.UI.Sop;

/// <summary>
/// Row entry in the recorded-tour import sheet.
/// </summary>
internal sealed partial class TourImportRowVm : ObservableObject
{
    public TourImportRowVm(
        RecordedTourListItem item,
        bool alreadyImported)
    {
        Item = item;
        AlreadyImported = alreadyImported;
    }

    internal RecordedTourListItem Item { get; }
    public bool AlreadyImported { get; }

    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string Name => Item.Name;
    public string Summary => Item.Summary ?? string.Empty;
    /// <summary>
    /// Only a count of exactly 1 drops the plural, so 1 gives "1 step" and 0 gives "0 steps".
    /// </summary>
    public string StepCountLabel => $"{Item.StepCount} step{(Item.StepCount == 1 ? "" : "s")}";
    public string DateLabel => FormatDate(Item.WriteDate);

    public string StatusLabel => AlreadyImported ? "Already imported" : string.Empty;

    private static string FormatDate(string raw)
    {
        // If the date text can't be parsed, it is shown as received.
        if (DateTimeOffset.TryParse(raw, out var dto))
            return dto.ToString("MMM d, yyyy");
        return raw;
    }
}
