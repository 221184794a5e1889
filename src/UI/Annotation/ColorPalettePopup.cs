/*
 * Builds a closing-on-outside-click popup that lays out one clickable rounded swatch per palette
 * color and reports the clicked color through an event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelbeNor.Annotation;

namespace MelbeNor.UI.Annotation;

/// <summary>Popup of rounded color swatches; raises <see cref="ColorSelected"/> when one is clicked.</summary>
internal sealed class ColorPalettePopup : Popup
{
    public event Action<Color>? ColorSelected;

    public ColorPalettePopup()
    {
        // Each swatch takes 22 px plus 3 px margin on both sides, 28 px in all, so a 140 px panel
        // fits five swatches per row.
        var panel = new WrapPanel { Width = 140, Margin = new Thickness(6) };
        foreach (var col in AnnoColors.Palette)
        {
            var swatch = new System.Windows.Controls.Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(col),
                Margin = new Thickness(3),
                Cursor = global::System.Windows.Input.Cursors.Hand,
            };
            // Each swatch's handler keeps the color from its own loop pass. A click only raises
            // the event; it does not close the popup.
            swatch.MouseLeftButtonDown += (_, _) => ColorSelected?.Invoke(col);
            panel.Children.Add(swatch);
        }
        // The brushes are read once here, so this popup keeps the colors of the theme active when
        // it was built.
        Child = new System.Windows.Controls.Border
        {
            Background = (System.Windows.Media.Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["LineBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Child = panel,
        };
        StaysOpen = false;
    }
}
