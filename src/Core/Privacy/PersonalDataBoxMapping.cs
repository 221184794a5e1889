/*
 * Maps rectangles in image pixels onto a fixed 1000×625 canvas, where the image is scaled to fit
 * and centred, after clipping them to the image.
 */
using System;
using System.Text.Json.Nodes;

namespace MelbeNor.Core.Privacy;

internal static class PersonalDataBoxMapping
{
    public const double CanvasWidth = 1000;
    public const double CanvasHeight = 625;

    public static (double X, double Y, double Right, double Bottom) ToCanvasUnits(PiiRect px, int pixelWidth, int pixelHeight)
    {
        if (pixelWidth <= 0 || pixelHeight <= 0)
            return (0, 0, 0, 0);

        var clipped = Clip(px, pixelWidth, pixelHeight);
        // For example, a 2000×1000 image gives scale max(2, 1.6) = 2, so it fills 1000×500 with
        // originY (625−500)/2 = 62.5, and pixel (0,0) lands at (0, 62.5).
        double scale = Math.Max(pixelWidth / CanvasWidth,
            pixelHeight / CanvasHeight);
        double originX = (CanvasWidth - pixelWidth / scale) / 2;
        double originY = (CanvasHeight - pixelHeight / scale) / 2;
        return (clipped.X / scale + originX,
            clipped.Y / scale + originY,
            clipped.Right / scale + originX,
            clipped.Bottom / scale + originY);
    }

    /// <summary>
    /// Clips <paramref name="r"/> to the image.
    /// </summary>
    public static PiiRect Clip(PiiRect r, int pixelWidth, int pixelHeight)
    {
        double x = Math.Clamp(r.X, 0, pixelWidth),
            y = Math.Clamp(r.Y, 0, pixelHeight),
            right = Math.Clamp(r.Right, 0, pixelWidth),
            bottom = Math.Clamp(r.Bottom, 0, pixelHeight);
        return new PiiRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }
}
