/*
 * Translates, rescales, bounds and measures annotation elements without changing the element
 * passed in. Moved and Resized switch on the concrete element type and return a copy made with a
 * record `with` expression; any other type comes back unchanged. A resize from the old box to the
 * new box sends each coordinate through the same linear map. BoundingBox and Resized both call
 * MeasureTextHeight for auto-height text, so that text's height comes from its wrapped content
 * rather than its stored H. Both measuring methods lay text out with WPF FormattedText in the
 * brand typeface at 96 pixels per DIP.
 */
using System;
using System.Linq;

namespace MelbeNor.Annotation;

public static class AnnotationElementExtensions
{
    /// <summary>
    /// Shifts every coordinate of the element by (dx, dy). When keepCalloutTip is true, a callout's
    /// box moves but its tail point stays at the same image position.
    /// </summary>
    public static AnnotationElement Moved(this AnnotationElement el, double dx, double dy, bool keepCalloutTip = false)
    {
        switch (el)
        {
            case StrokeElement s:
                // Builds a new point list rather than editing the old one. For example, a point
                // (10, 5) with dx = 3 and dy = -2 becomes (13, 3), and every other field of the
                // point is kept.
                var newPs = s.Points.Select(p => p with { X = p.X + dx, Y = p.Y + dy }).ToList();
                return s with { Points = newPs.AsReadOnly() };
            case ArrowElement a:
                return a with { X1 = a.X1 + dx, Y1 = a.Y1 + dy, X2 = a.X2 + dx, Y2 = a.Y2 + dy };
            case LineElement l:
                return l with { X1 = l.X1 + dx, Y1 = l.Y1 + dy, X2 = l.X2 + dx, Y2 = l.Y2 + dy };
            case RectElement r:
                return r with { X1 = r.X1 + dx, Y1 = r.Y1 + dy, X2 = r.X2 + dx, Y2 = r.Y2 + dy };
            case FilledRectElement fr:
                return fr with { X1 = fr.X1 + dx, Y1 = fr.Y1 + dy, X2 = fr.X2 + dx, Y2 = fr.Y2 + dy };
            case EllipseElement e:
                return e with { X1 = e.X1 + dx, Y1 = e.Y1 + dy, X2 = e.X2 + dx, Y2 = e.Y2 + dy };
            case FilledEllipseElement fe:
                return fe with { X1 = fe.X1 + dx, Y1 = fe.Y1 + dy, X2 = fe.X2 + dx, Y2 = fe.Y2 + dy };
            case BlurElement b:
                return b with { X1 = b.X1 + dx, Y1 = b.Y1 + dy, X2 = b.X2 + dx, Y2 = b.Y2 + dy };
            case SpotlightElement s:
                return s with { X1 = s.X1 + dx, Y1 = s.Y1 + dy, X2 = s.X2 + dx, Y2 = s.Y2 + dy };
            case RedactElement rd:
                return rd with { X1 = rd.X1 + dx, Y1 = rd.Y1 + dy, X2 = rd.X2 + dx, Y2 = rd.Y2 + dy };
            // The tail is shifted along with the box unless keepCalloutTip is set.
            // FilledCalloutElement below follows the same rule.
            case CalloutElement c:
                return c with
                {
                    X1 = c.X1 + dx, Y1 = c.Y1 + dy, X2 = c.X2 + dx, Y2 = c.Y2 + dy,
                    TailX = !keepCalloutTip ? c.TailX + dx : c.TailX,
                    TailY = !keepCalloutTip ? c.TailY + dy : c.TailY,
                };
            case FilledCalloutElement fc:
                return fc with
                {
                    X1 = fc.X1 + dx, Y1 = fc.Y1 + dy, X2 = fc.X2 + dx, Y2 = fc.Y2 + dy,
                    TailX = !keepCalloutTip ? fc.TailX + dx : fc.TailX,
                    TailY = !keepCalloutTip ? fc.TailY + dy : fc.TailY,
                };
            // Text and step elements are positioned by a single anchor point, so only X and Y
            // move.
            case TextElement t:
                return t with { X = t.X + dx, Y = t.Y + dy };
            case StepElement st:
                return st with { X = st.X + dx, Y = st.Y + dy };
        }
        // Element types not matched above are returned as the same instance, not moved.
        return el;
    }

    /// <summary>
    /// Maps the element from the old box (ox, oy, ow, oh) to the new box (nx, ny, nw, nh). Each
    /// point keeps its relative position inside the box.
    /// </summary>
    public static AnnotationElement Resized(this AnnotationElement el,
        double ox, double oy, double ow, double oh,
        double nx, double ny, double nw, double nh)
    {
        // An old width or height of 0.0001 or less counts as degenerate, for example a horizontal
        // line with oh = 0. The scale on that axis is then 1, so the code never divides by zero
        // and the element is only translated on that axis.
        double sx = ow > 0.0001 ? nw / ow : 1.0;
        double sy = oh > 0.0001 ? nh / oh : 1.0;

        // Worked example: with ox = 100, ow = 50, nx = 200 and nw = 100, sx is 2, so x = 125 maps
        // to 200 + (125 - 100) * 2 = 250.
        double mx(double x) => nx + (x - ox) * sx;
        double my(double y) => ny + (y - oy) * sy;
        StrokePoint Map(StrokePoint p) => p with { X = mx(p.X), Y = my(p.Y) };

        switch (el)
        {
            case StrokeElement s:
                // Every stroke point goes through the same map, so freehand strokes stretch with
                // the box.
                var newPs = s.Points.Select(p => Map(p)).ToList();
                return s with { Points = newPs.AsReadOnly() };
            case ArrowElement a:
                return a with { X1 = mx(a.X1), Y1 = my(a.Y1), X2 = mx(a.X2), Y2 = my(a.Y2) };
            case LineElement l:
                return l with { X1 = mx(l.X1), Y1 = my(l.Y1), X2 = mx(l.X2), Y2 = my(l.Y2) };
            case RectElement r:
                return r with { X1 = mx(r.X1), Y1 = my(r.Y1), X2 = mx(r.X2), Y2 = my(r.Y2) };
            case FilledRectElement fr:
                return fr with { X1 = mx(fr.X1), Y1 = my(fr.Y1), X2 = mx(fr.X2), Y2 = my(fr.Y2) };
            case EllipseElement e:
                return e with { X1 = mx(e.X1), Y1 = my(e.Y1), X2 = mx(e.X2), Y2 = my(e.Y2) };
            case FilledEllipseElement fe:
                return fe with { X1 = mx(fe.X1), Y1 = my(fe.Y1), X2 = mx(fe.X2), Y2 = my(fe.Y2) };
            case BlurElement b:
                return b with { X1 = mx(b.X1), Y1 = my(b.Y1), X2 = mx(b.X2), Y2 = my(b.Y2) };
            case SpotlightElement s:
                return s with { X1 = mx(s.X1), Y1 = my(s.Y1), X2 = mx(s.X2), Y2 = my(s.Y2) };
            case RedactElement rd:
                return rd with { X1 = mx(rd.X1), Y1 = my(rd.Y1), X2 = mx(rd.X2), Y2 = my(rd.Y2) };
            case CalloutElement c:
                // The tail is mapped only when it holds a value; otherwise the existing value is
                // kept as it was.
                double? nx1 = c.TailX; double? ny1 = c.TailY;
                return c with
                {
                    X1 = mx(c.X1), Y1 = my(c.Y1), X2 = mx(c.X2), Y2 = my(c.Y2),
                    TailX = nx1.HasValue ? mx(nx1.Value) : c.TailX,
                    TailY = ny1.HasValue ? my(ny1.Value) : c.TailY,
                };
            case FilledCalloutElement fc:
                double? nfx = fc.TailX; double? nfy = fc.TailY;
                return fc with
                {
                    X1 = mx(fc.X1), Y1 = my(fc.Y1), X2 = mx(fc.X2), Y2 = my(fc.Y2),
                    TailX = nfx.HasValue ? mx(nfx.Value) : fc.TailX,
                    TailY = nfy.HasValue ? my(nfy.Value) : fc.TailY,
                };
            // Width scales with sx. When AutoHeight is set, the height is re-measured at the new
            // width so the text reflows. Otherwise H scales with sy. FontSize is left as it is, so
            // the text is not magnified.
            case TextElement t:
                return t with
                {
                    X = mx(t.X),
                    Y = my(t.Y),
                    W = t.W * sx,
                    H = t.AutoHeight ? MeasureTextHeight(t.Text, t.FontSize, t.W * sx) : t.H * sy,
                };
            // A step marker only has its centre moved and keeps its size. This matches the fixed
            // 36 by 36 box that BoundingBox gives it.
            case StepElement st:
                return st with { X = mx(st.X), Y = my(st.Y) };
        }
        return el;
    }

    /// <summary>Normalized bounding box: (x, y, w, h) in image space.</summary>
    public static (double x, double y, double w, double h) BoundingBox(this AnnotationElement el) => el switch
    {
        StrokeElement s => (s.Points.Min(p => p.X), s.Points.Min(p => p.Y),
                            s.Points.Max(p => p.X) - s.Points.Min(p => p.X),
                            s.Points.Max(p => p.Y) - s.Points.Min(p => p.Y)),
        ArrowElement a => (Math.Min(a.X1, a.X2), Math.Min(a.Y1, a.Y2), Math.Abs(a.X2-a.X1), Math.Abs(a.Y2-a.Y1)),
        LineElement l => (Math.Min(l.X1, l.X2), Math.Min(l.Y1, l.Y2), Math.Abs(l.X2-l.X1), Math.Abs(l.Y2-l.Y1)),
        RectElement r => (Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2), Math.Abs(r.X2-r.X1), Math.Abs(r.Y2-r.Y1)),
        FilledRectElement fr => (Math.Min(fr.X1, fr.X2), Math.Min(fr.Y1, fr.Y2), Math.Abs(fr.X2-fr.X1), Math.Abs(fr.Y2-fr.Y1)),
        EllipseElement e => (Math.Min(e.X1, e.X2), Math.Min(e.Y1, e.Y2), Math.Abs(e.X2-e.X1), Math.Abs(e.Y2-e.Y1)),
        FilledEllipseElement fe => (Math.Min(fe.X1, fe.X2), Math.Min(fe.Y1, fe.Y2), Math.Abs(fe.X2-fe.X1), Math.Abs(fe.Y2-fe.Y1)),
        BlurElement b => (Math.Min(b.X1, b.X2), Math.Min(b.Y1, b.Y2), Math.Abs(b.X2-b.X1), Math.Abs(b.Y2-b.Y1)),
        SpotlightElement s => (Math.Min(s.X1, s.X2), Math.Min(s.Y1, s.Y2), Math.Abs(s.X2-s.X1), Math.Abs(s.Y2-s.Y1)),
        RedactElement rd => (Math.Min(rd.X1, rd.X2), Math.Min(rd.Y1, rd.Y2), Math.Abs(rd.X2-rd.X1), Math.Abs(rd.Y2-rd.Y1)),
        CalloutElement c => (Math.Min(c.X1, c.X2), Math.Min(c.Y1, c.Y2), Math.Abs(c.X2-c.X1), Math.Abs(c.Y2-c.Y1)),
        FilledCalloutElement fc => (Math.Min(fc.X1, fc.X2), Math.Min(fc.Y1, fc.Y2), Math.Abs(fc.X2-fc.X1), Math.Abs(fc.Y2-fc.Y1)),
        TextElement t => (t.X, t.Y, t.W, t.AutoHeight ? MeasureTextHeight(t.Text, t.FontSize, t.W) : t.H),
        StepElement s => (s.X - 18, s.Y - 18, 36, 36),
        _ => (0, 0, 0, 0)
    };

    /// <summary>
    /// Returns the height needed to display <paramref name="text"/> at
    /// <paramref name="fontSize"/> if confined to a box of width <paramref name="width"/>.
    /// </summary>
    public static double MeasureTextHeight(string text, double fontSize, double width)
    {
        // Uses the same typeface settings as MeasureTextWidth, so height and width measurements
        // agree.
        var typeface = new System.Windows.Media.Typeface(MelbeNor.UI.AppFonts.Brand,
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        // Null or empty text is measured as a single space. The result is then one line's height
        // instead of zero, so an empty auto-height box stays visible and clickable.
        var ft = new System.Windows.Media.FormattedText(
            string.IsNullOrEmpty(text) ? " " : text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            fontSize,
            System.Windows.Media.Brushes.Black,
            96.0)
        {
            MaxTextWidth = Math.Max(1, width),
            TextAlignment = System.Windows.TextAlignment.Left,
        };
        // Adds 8 units of padding, with fontSize + 8 as a floor. For example, at fontSize 20 the
        // result is never below 28, even if the layout reports less.
        return Math.Max(fontSize + 8, ft.Height + 8); // a bit of padding including descender space
    }

    /// <summary>
    /// Returns the width of the widest line of the text when wrapped at
    /// <paramref name="maxWidth"/>, never more than <paramref name="maxWidth"/>.
    /// </summary>
    public static double MeasureTextWidth(string text, double fontSize, double maxWidth)
    {
        // Unlike MeasureTextHeight, empty or null text has a width of 0 rather than the width of a
        // space.
        if (string.IsNullOrEmpty(text)) return 0;
        // The typeface is rebuilt on every call. The font family comes from AppFonts.Brand, the
        // same source the height measurement uses.
        var typeface = new System.Windows.Media.Typeface(MelbeNor.UI.AppFonts.Brand,
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        // MaxTextWidth is kept at least 1 even when maxWidth is zero or negative. Lines wrap at
        // that width, and the widest wrapped line is reported as Width.
        var ft = new System.Windows.Media.FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            fontSize,
            System.Windows.Media.Brushes.Black,
            96.0)
        {
            MaxTextWidth = Math.Max(1, maxWidth),
            TextAlignment = System.Windows.TextAlignment.Left,
        };
        // The result is capped at maxWidth even if the laid-out width comes out larger, so callers
        // can use it directly as a box width.
        return Math.Min(maxWidth, ft.Width);
    }
}
