using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MelbeNor.UI.Sop;

// Horizontal 3px accent line at the drop slot, with a soft drop shadow
// for lift on light and dark screenshots. Inset 6px so the line
// is fully visible even when drag-scroll has the list at max scroll (the
// last card's bottom edge would otherwise clip half the stroke).
internal sealed class InsertionLineAdorner : Adorner
{
    private const double Thickness = 3;
    private const double Inset = 6;
    private readonly Brush _brush;
    /// <summary>
    /// A negative Y means hidden; OnRender draws nothing until SetY gives a value of 0 or more.
    /// </summary>
    private double _y = -1;

    public InsertionLineAdorner(UIElement adorned, Brush brush) : base(adorned)
    {
        _brush = brush;
        // Must not take hit tests, or the line would intercept the drag-over events that position
        // it.
        IsHitTestVisible = false;
        Effect = new DropShadowEffect
        {
            Color = (brush as SolidColorBrush)?.Color ?? Colors.DeepSkyBlue,
            BlurRadius = 6,
            ShadowDepth = 0,
            Opacity = 0.85,
        };
    }

    public void SetY(double y)
    {
        // Moves under half a pixel are ignored to avoid a redraw on every mouse-move tick.
        if (Math.Abs(_y - y) < 0.5) return;
        _y = y;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_y < 0) return;
        var w = ((FrameworkElement)AdornedElement).ActualWidth;
        // With the 6px inset on both sides, an element 12px wide or less leaves no room to draw.
        if (w <= Inset * 2) return;
        // The rectangle is centred on Y: with Y = 100 it spans 98.5 to 101.5, and the 1.5 corner
        // radius rounds off the ends.
        dc.DrawRoundedRectangle(_brush, null, new Rect(Inset, _y - Thickness / 2, w - Inset * 2, Thickness),
            Thickness / 2, Thickness / 2);
    }
}
