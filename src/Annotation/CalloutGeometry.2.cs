using System;
using System.Windows;

namespace MelbeNor.Annotation;

/// <summary>Point-and-Call-out tail geometry for shape-to-tip rendering (spurs-203).</summary>
public static class CalloutGeometry
{
    /// <summary>The perimeter point where the tail enters the bubble: the crossing of the
    /// centre→tip ray with the bubble rectangle. A tip horizontally beyond a side anchors at
    /// that side's middle; otherwise on the crossed top/bottom edge.</summary>
    public static Point TailAnchor(Rect bubble, Point tip)
    {
        // Centre of the bubble; the ray to the tip starts here.
        double cx = bubble.Left + bubble.Width / 2, cy = bubble.Top + bubble.Height / 2;
        double dx = tip.X - cx, dy = tip.Y - cy;
        // Floor of 0.001 keeps a zero-width or zero-height bubble from dividing by zero.
        double halfW = Math.Max(bubble.Width / 2, 0.001), halfH = Math.Max(bubble.Height / 2, 0.001);
        // Comparing offsets scaled by half-size picks the edge the ray crosses; ties fall to
        // top/bottom.
        if (Math.Abs(dx) / halfW > Math.Abs(dy) / halfH)
            return new Point(dx < 0 ? bubble.Left : bubble.Right, cy);
        return new Point(cx, dy < 0 ? bubble.Top : bubble.Bottom);
    }
}
