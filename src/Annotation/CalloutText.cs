using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MelbeNor.UI;

namespace MelbeNor.Annotation;

/// <summary>Point-and-Call-out word wrap + auto-grow (spurs-203). Wrapping and height are
/// measured with WPF's FormattedText over the brand font face.</summary>
public static class CalloutText
{
    // Wrap/grow are measured at this size over the inner width.
    public const double FontSize = 12, Padding = 4;

    /// <summary>Height the text needs when wrapped at <paramref name="bubbleWidth"/>,
    /// measured at 96 DPI.</summary>
    public static double NeededHeight(string text, double bubbleWidth)
    {
        var typeface = new Typeface(AppFonts.Brand, FontStyles.Normal, FontWeights.Normal,
            FontStretches.Normal);
        // Empty text is measured as one space so an empty bubble still gets one line's height.
        var ft = new FormattedText(string.IsNullOrEmpty(text) ? " " : text,
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, FontSize, Brushes.Black, 96d)
        { MaxTextWidth = Math.Max(1, bubbleWidth - (Padding * 2)), TextAlignment = TextAlignment.Left };
        // Padding is added back top and bottom, e.g. text height 16 gives 24.
        return ft.Height + (Padding * 2);
    }

    /// <summary>Grown bubble for wrapped <paramref name="text"/>: height becomes the text
    /// need (at least <paramref name="minHeight"/>). For a tip below only the top edge
    /// moves, for a tip above only the bottom edge moves, for a tip beside the bubble the
    /// change splits evenly. A change under 0.01 keeps the authored rect.</summary>
    public static Rect FitBubble(Rect bubble, double? tipY, string text, double minHeight)
    {
        // Wrapping width is the bubble width less padding on both sides, never below 1.
        double needed = Math.Max(minHeight, NeededHeight(text, bubble.Width));
        double delta = needed - bubble.Height;
        // Skips rebuilding when the size barely changes, so repeated fits settle instead of
        // jittering.
        if (Math.Abs(delta) < 0.01) return bubble;
        double top = bubble.Top;
        if (tipY is double ty)
        {
            // Tip on or below the bottom edge: the bubble grows upward, e.g. height 40 to 56 moves
            // the top up 16.
            if (ty >= bubble.Bottom) top = bubble.Top - delta;               // below: only the top edge moves
            else if (ty > bubble.Top) top = bubble.Top - (delta / 2);        // sided: split
        }
        return new Rect(bubble.Left, top, bubble.Width, needed);
    }
}
