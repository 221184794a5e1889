using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelbeNor.Annotation;

/// <summary>
/// Renders an <see cref="AnnotationDocument"/> over its base image, producing PNG bytes.
///
/// Coordinate mapping (the 1000x625 design space -> pixels):
///   - Element geometry is in the design space [0,1000]x[0,625], in which the image sits
///     object-fit:contain, centered.
///   - A drawn element at design point p maps to image pixel (p - offset) * scale, where
///     scale/offset describe how the image sits inside that 1000x625 design space.
///   - Crop, when present, is applied to the flattened output.
/// </summary>
internal sealed class AnnotationRenderer
{
    /// <param name="baseImage">Base image to draw over.</param>
    /// <param name="doc">Document to flatten.</param>
    /// <returns>Flattened PNG bytes.</returns>
    public byte[] Render(BitmapSource baseImage, AnnotationDocument doc)
    {
        int pw = baseImage.PixelWidth;
        int ph = baseImage.PixelHeight;

        // The image is contained in the 1000x625 design space: scale = max(pw/1000, ph/625),
        // centered offsets in design units.
        (double offsetX, double offsetY, double scale) = ComputeUniformFit(pw, ph);

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Base image.
            dc.DrawImage(baseImage, new Rect(0, 0, pw, ph));

            // Items are drawn in list order, so later elements paint over earlier ones; spotlight
            // and redact boxes affect only what lies beneath them.
            foreach (AnnotationElement el in doc.Items)
            {
                DrawElement(dc, el, offsetX, offsetY, scale, pw, ph);
            }
        }

        // Crop is applied after flattening, so elements that extend past the crop edge are simply
        // cut off.
        return EncodeToPng(visual, pw, ph, RealCrop(doc), offsetX, offsetY, scale);
    }

    // Renders the document plus numbered markers whose positions are given in percent of the image.
    public byte[] Render(BitmapSource baseImage, AnnotationDocument doc, IReadOnlyList<(int Number, double X, double Y)> markers, int markerRadius, Color markerColor)
    {
        int pw = baseImage.PixelWidth;
        int ph = baseImage.PixelHeight;
        (double offsetX, double offsetY, double scale) = ComputeUniformFit(pw, ph);
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(baseImage, new Rect(0, 0, pw, ph));
            foreach (AnnotationElement el in doc.Items)
            {
                DrawElement(dc, el, offsetX, offsetY, scale, pw, ph);
            }

            // Markers: always flattened into the image as real pixels.
            double r = markerRadius;
            var markerBrush = new SolidColorBrush(markerColor);
            markerBrush.Freeze();
            Typeface markerFont = new(MelbeNor.UI.AppFonts.Brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var textBrush = Brushes.White;

            foreach ((int Number, double X, double Y) m in markers)
            {
                // Marker positions are percentages of the image's pixel size and skip the
                // design-space mapping. For example, X=50 on a 1920-wide image gives cx 960. The
                // radius and the 14-unit label size are in pixels and are not scaled.
                double cx = m.X / 100.0 * pw;
                double cy = m.Y / 100.0 * ph;
                dc.DrawEllipse(markerBrush, null, new Point(cx, cy), r, r);
                FormattedText label = new(m.Number.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, markerFont, 14, textBrush, 96);
                dc.DrawText(label, new Point(cx - label.Width / 2, cy - label.Height / 2));
            }
        }
        return EncodeToPng(visual, pw, ph, RealCrop(doc), offsetX, offsetY, scale);
    }

    /// <summary>
    /// The mapping from design space [0,1000]x[0,625] to pixels with the image contained in the
    /// design space - scale = max(pw/1000, ph/625) pixels per design unit, image centered.
    /// </summary>
    internal static (double offsetX, double offsetY, double scale) ComputeUniformFit(int pw, int ph)
    {
        // Element geometry maps as px = (designX - offsetX) * scale, and likewise for y.
        double scale = Math.Max(pw / CanvasUnits.Width, ph / CanvasUnits.Height);
        // Worked example for a 1920x1080 image: scale = max(1.92, 1.728) = 1.92, so offsetX =
        // (1000 - 1000) / 2 = 0 and offsetY = (625 - 562.5) / 2 = 31.25. The image therefore fills
        // the width and is letterboxed by 31.25 design units top and bottom.
        double offsetX = (CanvasUnits.Width - pw / scale) / 2.0; // px-space offset in design units
        double offsetY = (CanvasUnits.Height - ph / scale) / 2.0;
        return (offsetX, offsetY, scale);
    }

    internal static void DrawElement(DrawingContext dc, AnnotationElement el, double offsetX, double offsetY, double scale, double canvasW, double canvasH)
    {
        // Local helpers map design x/y to pixel x/y. Every element case must go through them, or
        // it will drift from the base image on any aspect ratio other than 1000:625.
        double Mx(double canvasCoord) => (canvasCoord - offsetX) * scale;
        double My(double canvasCoord) => (canvasCoord - offsetY) * scale;
        var brush = new SolidColorBrush(el.DrawColor);
        brush.Freeze();

        switch (el)
        {
            case StrokeElement s:
                // A stroke with fewer than two points draws nothing.
                if (s.Points.Count < 2)
                    break;
                // A Pen path would be a constant width, so the freehand stroke is built as a filled
                // outline whose width follows the pressure.
                Geometry strokePath = BuildStrokePath(s.Points, s.Width, s.IsHighlighter, offsetX, offsetY, scale);
                if (s.IsHighlighter)
                {
                    // Translucent via alpha, matching highlighter opacity ~.40.
                    var translucent = new SolidColorBrush(Color.FromArgb(102, s.DrawColor.R, s.DrawColor.G, s.DrawColor.B));
                    translucent.Freeze();
                    var highlighterPen = new Pen(translucent, s.Width * scale) { LineJoin = PenLineJoin.Round };
                    highlighterPen.Freeze();
                    dc.DrawGeometry(null, highlighterPen, strokePath);
                }
                else
                {
                    dc.DrawGeometry(brush, null, strokePath);
                }
                break;

            case ArrowElement a:
                // Without Inverted, the head sits at (X2, Y2) and the shaft starts at (X1, Y1);
                // Inverted moves the head to (X1, Y1).
                double x1 = Mx(a.Inverted ? a.X1 : a.X2);
                double y1 = My(a.Inverted ? a.Y1 : a.Y2);
                double x2 = Mx(a.Inverted ? a.X2 : a.X1);
                double y2 = My(a.Inverted ? a.Y2 : a.Y1);
                double w = a.Width * scale;
                // Round caps on the shaft so its ends don't show square corners; the head is
                // drawn as its own shape.
                var pen = new Pen(brush, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                dc.DrawLine(pen, new Point(x2, y2), new Point(x1, y1));
                dc.DrawGeometry(null, ArrowheadPen(brush, w), BuildArrowhead(x1, y1, x2, y2, w));
                break;

            case LineElement l:
                double wl = l.Width * scale;
                var penL = new Pen(brush, wl) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                penL.Freeze();
                dc.DrawLine(penL, new Point(Mx(l.X1), My(l.Y1)), new Point(Mx(l.X2), My(l.Y2)));
                break;

            case RectElement r:
                // Min/Abs normalise the two corners, so a shape dragged in any direction gives the
                // same rect with non-negative size.
                double rx = Mx(Math.Min(r.X1, r.X2));
                double ry = My(Math.Min(r.Y1, r.Y2));
                double rw = Math.Abs(r.X2 - r.X1) * scale;
                double rh = Math.Abs(r.Y2 - r.Y1) * scale;
                var pen2 = new Pen(brush, r.Width * scale);
                pen2.Freeze();
                dc.DrawRoundedRectangle(Brushes.Transparent, pen2, new Rect(rx, ry, rw, rh), 3, 3);
                break;

            case FilledRectElement f:
                double fx = Mx(Math.Min(f.X1, f.X2));
                double fy = My(Math.Min(f.Y1, f.Y2));
                double fw = Math.Abs(f.X2 - f.X1) * scale;
                double fh = Math.Abs(f.Y2 - f.Y1) * scale;
                dc.DrawRoundedRectangle(brush, null, new Rect(fx, fy, fw, fh), 3, 3);
                break;

            case EllipseElement e:
                double ec_x = Mx((e.X1 + e.X2) / 2);
                double ec_y = My((e.Y1 + e.Y2) / 2);
                double rx2 = Math.Abs(e.X2 - e.X1) / 2 * scale;
                double ry2 = Math.Abs(e.Y2 - e.Y1) / 2 * scale;
                var pen3 = new Pen(brush, e.Width * scale);
                pen3.Freeze();
                dc.DrawEllipse(Brushes.Transparent, pen3, new Point(ec_x, ec_y), rx2, ry2);
                break;
            case FilledEllipseElement fe:
                double fec_x = Mx((fe.X1 + fe.X2) / 2);
                double fec_y = My((fe.Y1 + fe.Y2) / 2);
                double frx = Math.Abs(fe.X2 - fe.X1) / 2 * scale;
                double fry = Math.Abs(fe.Y2 - fe.Y1) / 2 * scale;
                dc.DrawEllipse(brush, null, new Point(fec_x, fec_y), frx, fry);
                break;

            case BlurElement b:
            {
                double bx = Mx(Math.Min(b.X1, b.X2));
                double by = My(Math.Min(b.Y1, b.Y2));
                double bw = Math.Abs(b.X2 - b.X1) * scale;
                double bh = Math.Abs(b.Y2 - b.Y1) * scale;
                // A translucent frosted block (#c0c8d0 at alpha 170).
                var mask = new SolidColorBrush(Color.FromArgb(170, 0xC0, 0xC8, 0xD0));
                mask.Freeze();
                dc.DrawRoundedRectangle(mask, null, new Rect(bx, by, bw, bh), 3, 3);
                break;
            }

            case SpotlightElement s:
            {
                // Darken everything OUTSIDE the ellipse. A translucent dark overlay with the
                // ellipse cut out, via a combined geometry.
                double cx = Mx((s.X1 + s.X2) / 2);
                double cy = My((s.Y1 + s.Y2) / 2);
                double erx = Math.Abs(s.X2 - s.X1) / 2 * scale;
                double ery = Math.Abs(s.Y2 - s.Y1) / 2 * scale;
                // The dark layer covers the whole pixel canvas, including any letterbox margins,
                // with only the ellipse left clear.
                var outer = new RectangleGeometry(new Rect(0, 0, canvasW, canvasH));
                var hole = new EllipseGeometry(new Point(cx, cy), erx, ery);
                var combined = new CombinedGeometry(GeometryCombineMode.Exclude, outer, hole);
                var dim = new SolidColorBrush(Color.FromArgb(136, 0x0E, 0x12, 0x19)); // #0e1219 at alpha 136
                dim.Freeze();
                dc.DrawGeometry(dim, null, combined);
                break;
            }

            case RedactElement r:
            {
                double redX = Mx(Math.Min(r.X1, r.X2));
                double redY = My(Math.Min(r.Y1, r.Y2));
                double redW = Math.Abs(r.X2 - r.X1) * scale;
                double redH = Math.Abs(r.Y2 - r.Y1) * scale;
                dc.DrawRoundedRectangle(Brushes.Black, null, new Rect(redX, redY, redW, redH), 3, 3);
                break;
            }

            case TextElement t:
                // Empty or null text draws nothing for this element.
                if (string.IsNullOrEmpty(t.Text))
                    break;
                Typeface textTypeface = new(MelbeNor.UI.AppFonts.Brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                var formatted = new FormattedText(t.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, textTypeface, t.FontSize * scale, brush, 96)
                {
                    MaxTextWidth = t.W * scale,
                    TextAlignment = TextAlignment.Left
                };
                dc.DrawText(formatted, new Point(Mx(t.X), My(t.Y)));
                break;

            case StepElement s:
                // The circle is 24 design units across (radius 12) and the number is 11 design
                // units tall, so both scale with the image.
                double diameter = 24.0 * scale;
                double sx = Mx(s.X);
                double sy = My(s.Y);
                dc.DrawEllipse(brush, null, new Point(sx, sy), diameter / 2, diameter / 2);
                Typeface stepTypeface = new(MelbeNor.UI.AppFonts.Brand, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
                FormattedText num = new(s.Number.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, stepTypeface, 11.0 * scale, Brushes.White, 96);
                dc.DrawText(num, new Point(sx - num.Width / 2, sy - num.Height / 2));
                break;

            case CalloutElement c:
                double cx1 = Mx(Math.Min(c.X1, c.X2));
                double cy1 = My(Math.Min(c.Y1, c.Y2));
                double cw2 = Math.Abs(c.X2 - c.X1) * scale;
                double ch2 = Math.Abs(c.Y2 - c.Y1) * scale;
                double cw = c.Width * scale;

                // The tail is drawn before the box so the box fill covers the tail where it meets
                // the box edge. Keep this order.
                if (c.TailX is { } tX && c.TailY is { } tY)
                {
                    double targetX = Mx(tX);
                    double targetY = My(tY);
                    var rect = new Rect(cx1, cy1, cw2, ch2);
                    var target = new Point(targetX, targetY);
                    // The tail starts at the box edge toward the target and ends in a head at the target.
                    var tailAnchor = CalloutGeometry.TailAnchor(rect, target);
                    var tailPen = new Pen(brush, cw) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    tailPen.Freeze();
                    dc.DrawLine(tailPen, tailAnchor, target);
                    dc.DrawGeometry(null, ArrowheadPen(brush, cw), BuildArrowhead(targetX, targetY, tailAnchor.X, tailAnchor.Y, cw));
                }

                // Draw the box: near-opaque white fill with an outline.
                var callBg = new SolidColorBrush(Color.FromArgb(238, 255, 255, 255));
                callBg.Freeze();
                var callPen = new Pen(brush, cw);
                callPen.Freeze();
                dc.DrawRoundedRectangle(callBg, callPen, new Rect(cx1, cy1, cw2, ch2), 3, 3);

                if (!string.IsNullOrEmpty(c.Text))
                {
                    Typeface ct = new(MelbeNor.UI.AppFonts.Brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    FormattedText calloutText = new(c.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, ct, CalloutText.FontSize * scale, Brushes.Black, 96)
                    {
                        MaxTextWidth = Math.Max(1, cw2 - 2 * CalloutText.Padding * scale),
                        TextAlignment = TextAlignment.Left
                    };
                    dc.DrawText(calloutText, new Point(cx1 + CalloutText.Padding * scale, cy1 + CalloutText.Padding * scale));
                }
                break;

            case FilledCalloutElement fc:
                double fcx1 = Mx(Math.Min(fc.X1, fc.X2));
                double fcy1 = My(Math.Min(fc.Y1, fc.Y2));
                double fcw2 = Math.Abs(fc.X2 - fc.X1) * scale;
                double fch2 = Math.Abs(fc.Y2 - fc.Y1) * scale;
                double fcw = fc.Width * scale;

                // This follows the same order as the outline callout: the tail goes first, then
                // the filled box is drawn over its start.
                if (fc.TailX is { } ftX && fc.TailY is { } ftY)
                {
                    double frTX = Mx(ftX);
                    double frTY = My(ftY);

                    var fRect = new Rect(fcx1, fcy1, fcw2, fch2);
                    var fTarget = new Point(frTX, frTY);
                    var fTailAnchor = CalloutGeometry.TailAnchor(fRect, fTarget);
                    var fTailPen = new Pen(brush, fcw) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    fTailPen.Freeze();
                    dc.DrawLine(fTailPen, fTailAnchor, fTarget);
                    dc.DrawGeometry(null, ArrowheadPen(brush, fcw), BuildArrowhead(frTX, frTY, fTailAnchor.X, fTailAnchor.Y, fcw));
                }
                dc.DrawRoundedRectangle(brush, null, new Rect(fcx1, fcy1, fcw2, fch2), 3, 3);
                if (!string.IsNullOrEmpty(fc.Text))
                {
                    Typeface fcTypeface = new(MelbeNor.UI.AppFonts.Brand, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    FormattedText fcText = new(fc.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, fcTypeface, CalloutText.FontSize * scale, Brushes.White, 96)
                    {
                        MaxTextWidth = Math.Max(1, fcw2 - 2 * CalloutText.Padding * scale),
                        TextAlignment = TextAlignment.Left
                    };
                    dc.DrawText(fcText, new Point(fcx1 + CalloutText.Padding * scale, fcy1 + CalloutText.Padding * scale));
                }
                break;
        }
    }

    /// <summary>An open V head with its tip on (hx,hy), opening back toward (tx,ty); stroked with <see cref="ArrowheadPen"/>.</summary>
    private static Geometry BuildArrowhead(double hx, double hy, double tx, double ty, double w)
    {
        double th = Math.Atan2(hy - ty, hx - tx);
        // Head arms are at least 16 pixels long and otherwise four times the line width. For
        // example, w = 3 gives 16 and w = 6 gives 24. Each arm is 30 degrees off the shaft.
        double size = Math.Max(16.0, w * 4.0);
        double half = Math.PI / 6; // 30 deg
        var tip = new Point(hx, hy);
        var l = new Point(hx - size * Math.Cos(th - half), hy - size * Math.Sin(th - half));
        var r = new Point(hx - size * Math.Cos(th + half), hy - size * Math.Sin(th + half));
        var g = new PathGeometry();
        var f = new PathFigure { StartPoint = l, IsClosed = false, IsFilled = false };
        f.Segments.Add(new LineSegment(tip, isStroked: true));
        f.Segments.Add(new LineSegment(r, isStroked: true));
        g.Figures.Add(f);
        return g;
    }

    /// <summary>Pen for the arrowhead: round caps and a round join at the tip.</summary>
    private static Pen ArrowheadPen(Brush brush, double w)
    {
        var pen = new Pen(brush, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    // Geometry for a freehand stroke: a filled outline offset perpendicular to the stroke by the
    // sampled width*pressure, so the line width TAPERS. Highlighter: an open polyline along the
    // points, stroked at the highlighter width.
    private static Geometry BuildStrokePath(IReadOnlyList<StrokePoint> pts, double width, bool hl, double offsetX, double offsetY, double scale)
    {
        double Mx(double v) => (v - offsetX) * scale;
        double My(double v) => (v - offsetY) * scale;

        if (pts.Count < 2)
            return System.Windows.Media.Geometry.Empty;

        var geo = new PathGeometry();

        if (hl)
        {
            // Highlighter: open polyline through the points.
            var figure = new PathFigure { StartPoint = new Point(Mx(pts[0].X), My(pts[0].Y)) };
            for (int i = 1; i < pts.Count; i++)
                figure.Segments.Add(new LineSegment(new Point(Mx(pts[i].X), My(pts[i].Y)), isStroked: true));

            figure.IsClosed = false;
            geo.Figures.Add(figure);
        }
        else
        {
            // Freehand: variable-width outline. Half-width at vertex = width * scale * (0.3 + 0.7*p) / 2.
            double baseW = width * scale;

            var left = new List<Point>(pts.Count);
            var right = new List<Point>(pts.Count);

            for (int i = 0; i < pts.Count; i++)
            {
                StrokePoint p = pts[i];
                // Indices are clamped so the end vertices use a one-sided direction (p0->p1 and
                // p[n-2]->p[n-1]) while inner vertices use the chord through both neighbours.
                StrokePoint prev = pts[Math.Max(0, i - 1)];
                StrokePoint next = pts[Math.Min(pts.Count - 1, i + 1)];

                // Unit normal to the (prev->next) direction at this vertex.
                double ddx = next.X - prev.X, ddy = next.Y - prev.Y;
                double len = Math.Sqrt(ddx * ddx + ddy * ddy);

                // When neighbouring points coincide, the direction is near zero. Dividing by 1
                // instead leaves the normal near zero, so that vertex collapses onto the centre
                // line rather than producing NaN or infinite offsets.
                if (len < 0.01)
                    len = 1;

                double nx = -ddy / len, ny = ddx / len; // perpendicular, screen-space
                // Pressure at or below zero is treated as 0.5, so the half-width runs from
                // baseW*0.15 to baseW*0.5. Example: width 4 at scale 2 gives baseW 8, so pressure
                // 1 gives hw 4 and a missing pressure gives hw 2.6.
                double hw = baseW * (0.3 + 0.7 * (p.Pressure > 0 ? p.Pressure : 0.5)) / 2.0;

                left.Add(new Point(Mx(p.X) + nx * hw, My(p.Y) + ny * hw));
                right.Add(new Point(Mx(p.X) - nx * hw, My(p.Y) - ny * hw));
            }

            // One closed (filled) figure: walk the left edge forward then the right edge backward.
            right.Reverse();

            var figure = new PathFigure { StartPoint = left[0], IsClosed = true, IsFilled = true };
            for (int i = 1; i < left.Count; i++)
                figure.Segments.Add(new LineSegment(left[i], isStroked: true));
            for (int i = 0; i < right.Count; i++)
                figure.Segments.Add(new LineSegment(right[i], isStroked: true));

            geo.Figures.Add(figure);
        }

        return geo;
    }

    /// <summary>Encodes the flattened visual to PNG bytes, cropped to the active crop rect if any (via <see cref="CroppedBitmap"/>).</summary>
    private static byte[] EncodeToPng(DrawingVisual visual, int pixelWidth, int pixelHeight, CropRect? crop, double offsetX, double offsetY, double scale)
    {
        // RenderTargetBitmap only supports PixelFormats.Pbgra32; the alpha channel survives into the PNG.
        var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);

        BitmapSource output = rtb;
        if (crop is not null)
        {
            // Crop rect @ design space -> pixels via the same mapping: pixel = (designCoord - offset) * scale.
            int left = (int)Math.Round((crop.X - offsetX) * scale);
            int top = (int)Math.Round((crop.Y - offsetY) * scale);
            int w = (int)Math.Round(crop.Width * scale);
            int h = (int)Math.Round(crop.Height * scale);

            // Clamp to the image bounds so a slightly-off rect can't throw out of range.
            left = Math.Max(0, Math.Min(left, pixelWidth - 1));
            top = Math.Max(0, Math.Min(top, pixelHeight - 1));
            w = Math.Max(1, Math.Min(w, pixelWidth - left));
            h = Math.Max(1, Math.Min(h, pixelHeight - top));

            // A rect that still spans the whole bitmap after clamping skips CroppedBitmap, and the
            // full render is encoded.
            if (w < pixelWidth || h < pixelHeight)
            {
                output = new CroppedBitmap(rtb, new Int32Rect(left, top, w, h));
            }
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The document's crop, or null when it effectively covers the whole design space (-> no crop).</summary>
    private static CropRect? RealCrop(AnnotationDocument doc)
    {
        // Defaults for a full design-space crop are 0,0,1000,625.
        CropRect c = doc.Crop;
        // A tolerance of half a design unit treats a crop that is full apart from rounding as no
        // crop, so the output keeps its exact pixel size.
        if (c.X <= 0.5 && c.Y <= 0.5 && c.Width >= 999.5 && c.Height >= 624.5)
            return null;
        return c;
    }
}
