using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelbeNor.UI.Sop;

/// <summary>
/// One checkable entry of the tour list's category or tag filter. Categories carry no colour (an
/// empty string); tags carry Odoo's colour index, which is turned into the same hex form.
/// </summary>
internal sealed partial class FilterItemVm : ObservableObject
{
    /// <summary>Odoo's tag palette, by colour index; 0 (and anything unknown) is no colour.</summary>
    private static readonly string[] OdooTagColors =
        ["", "#F06050", "#F4A460", "#F7CD1F", "#6CC1ED", "#814968", "#EB7E7F", "#2C8397", "#475577", "#D6145F", "#30C381", "#9365B8"];

    public FilterItemVm(int id, string name, string color)
    {
        Id = id;
        Name = name;
        Color = color;
    }

    public FilterItemVm(int id, string name, int odooColorIndex)
        : this(id, name, odooColorIndex > 0 && odooColorIndex < OdooTagColors.Length ? OdooTagColors[odooColorIndex] : "")
    {
    }

    public int Id { get; }
    public string Name { get; }

    /// <summary>A "#RRGGBB" colour, or empty for none.</summary>
    public string Color { get; }

    public Brush? Swatch => Color.Length == 0 ? null : (Brush)new BrushConverter().ConvertFromString(Color)!;

    [ObservableProperty]
    private bool _isSelected;
}
