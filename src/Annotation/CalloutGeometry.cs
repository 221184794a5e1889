using System;
using System.Globalization;
using System.Windows;
using MelbeNor.UI;

namespace MelbeNor.Annotation;

/// <summary>
/// Bubble geometry for callout annotations: where the tail attaches and how
/// the bubble grows to fit its text.
/// </summary>
public static class CalloutGeometry
{
    /// <summary>
    /// Where the tail's base attaches on the bubble's border: the point on the
    /// edge the tip's centre-to-tip vector exits — the axis whose scaled
    /// displacement is larger wins. A tip inside the bubble has no outgoing
    /// axis; the dominant axis still projects onto the border so the tail is
    /// never a degenerate point.
    /// </summary>
    public static Point TailAnchor(Rect bubble, Point tip)
    {
        double centreX = bubble.Left + bubble.Width / 2.0;
        double centreY = bubble.Top + bubble.Height / 2.0;
        double dx = tip.X - centreX;
        double dy = tip.Y - centreY;
        // Clamping the half-sizes keeps a zero-width or zero-height bubble from dividing by zero.
        double halfW = Math.Max(bubble.Width / 2.0, 0.001);
        double halfH = Math.Max(bubble.Height / 2.0, 0.001);
        // Strict comparison sends ties to the top or bottom edge. Example: bubble 100×40, tip at
        // dx 60, dy 30 gives 1.2 against 1.5, so the tail leaves the bottom.
        if (Math.Abs(dx) / halfW > Math.Abs(dy) / halfH)
        {
            return new Point(dx < 0 ? bubble.Left : bubble.Right, centreY);
        }

        return new Point(centreX, dy < 0 ? bubble.Top : bubble.Bottom);
    }
}

/// <summary>
/// Auto-size policy for callout note text: the bubble grows until its wrapped
/// text fits between the padding — display-only, never mutating the note's
/// text. Text is measured with WPF's FormattedText.
/// </summary>
public static class CalloutText
{
    public const double FontSize = 12;

    public const double Padding = 4;

    /// <summary>
    /// Height the bubble needs to show <paramref name="text"/> wrapped at
    /// <paramref name="bubbleWidth"/>: wrapped height plus twice the padding.
    /// </summary>
    public static double NeededHeight(string text, double bubbleWidth)
    {
        var typeface = new System.Windows.Media.Typeface(
            AppFonts.Brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var formatted = new System.Windows.Media.FormattedText(
            string.IsNullOrEmpty(text) ? " " : text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            FontSize,
            System.Windows.Media.Brushes.Black,
            96)
        {
            MaxTextWidth = Math.Max(1, bubbleWidth - 2 * Padding),
            TextAlignment = TextAlignment.Left,
        };
        return formatted.Height + 2 * Padding;
    }

    /// <summary>
    /// The bubble fitted so its text is visible and not overlapped, never
    /// shrinking below <paramref name="minHeight"/>: grown upward when the
    /// tip is at/below the bubble's bottom, split both ways when the tip lies
    /// level with the bubble, and grown downward when the tip is at/above the
    /// bubble's top or there is no tip. The width never changes.
    /// </summary>
    public static Rect FitBubble(Rect bubble, double? tipY, string text, double minHeight)
    {
        double needed = Math.Max(minHeight, NeededHeight(text, bubble.Width));
        double grow = needed - bubble.Height;
        // Sub-hundredth differences return the same rect; grow may be negative when text needs
        // less.
        if (Math.Abs(grow) < 0.01)
        {
            return bubble;
        }

        double top = bubble.Top;
        if (tipY is { } tip)
        {
            if (tip >= bubble.Bottom)
            {
                // Keeps the bottom edge fixed: top 100, height 40, needed 60 gives top 80, bottom
                // still 140.
                top -= grow;
            }
            else if (tip > bubble.Top)
            {
                // Half each way keeps the centre fixed.
                top -= grow / 2.0;
            }
        }

        return new Rect(bubble.Left, top, bubble.Width, needed);
    }
}
