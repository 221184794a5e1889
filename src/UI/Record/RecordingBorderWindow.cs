using System.Windows;
using System.Windows.Media;
using MelbeNor.UI.Overlays;

namespace MelbeNor.UI.Record;

/// <summary>
/// A coloured frame drawn just outside the region being recorded, so the user sees what is in the
/// video. It lets clicks through and is left out of the capture.
/// </summary>
internal sealed class RecordingBorderWindow : Window
{
    private const double Thickness = 3;

    /// <param name="region">The recorded region in screen pixels, as the recorder captures it.</param>
    internal RecordingBorderWindow(Rect region, Color color)
    {
        OverlayWindows.MakeFloating(this);
        Content = new System.Windows.Controls.Border
        {
            BorderBrush = new SolidColorBrush(color),
            BorderThickness = new System.Windows.Thickness(Thickness),
            IsHitTestVisible = false,
        };

        // Placed once the handle exists, when the pixel-to-unit scale is known.
        SourceInitialized += (_, _) =>
        {
            OverlayWindows.MakeClickThrough(this);
            OverlayWindows.ExcludeFromCapture(this);
            var units = OverlayWindows.ToUnits(this, region);
            Left = units.Left - Thickness;
            Top = units.Top - Thickness;
            Width = units.Width + 2 * Thickness;
            Height = units.Height + 2 * Thickness;
        };
    }
}
