namespace MelbeNor.Core.Privacy;

/// <summary>
/// One rectangle in OCR tile space (native pixels of the full page), with inclusive origin and
/// exclusive width/height.
/// </summary>
internal readonly record struct OcrTile(int X, int Y, int W, int H);

/// <summary>
/// Plans overlapping OCR tiles for pages too large to rasterize and OCR in one pass.
/// </summary>
internal static class OcrTiling
{
    /// <summary>
    /// Returns tiles covering <c>[0, width) × [0, height)</c>, each at most <c>maxDim</c> wide and
    /// tall, overlapping by at least <paramref name="overlap"/> pixels on shared edges (so a bar at
    /// a seam is seen twice). Single-tile when both axes fit; returns an empty list on non-positive
    /// dimensions.
    /// </summary>
    public static IReadOnlyList<OcrTile> Plan(int width, int height, int maxDim, int overlap)
    {
        if (width <= 0 || height <= 0 || maxDim <= 0)
        {
            return Array.Empty<OcrTile>();
        }
        // Capping the overlap at half of maxDim keeps the step at least 1, so Starts always
        // advances and ends.
        overlap = Math.Clamp(overlap, 0, maxDim / 2);
        var xs = Starts(width, maxDim, overlap);
        var ys = Starts(height, maxDim, overlap);
        // Tiles are added in row-major order: each row left to right, top row first.
        var tiles = new List<OcrTile>(xs.Count * ys.Count);
        foreach (var y in ys)
        {
            foreach (var x in xs)
            {
                tiles.Add(new OcrTile(
                    x, y,
                    Math.Min(maxDim, width - x),
                    Math.Min(maxDim, height - y)));
            }
        }
        return tiles;
    }

    private static List<int> Starts(int length, int maxDim, int overlap)
    {
        var starts = new List<int> { 0 };
        if (length <= maxDim)
        {
            return starts;
        }
        var step = maxDim - overlap;
        var pos = 0;
        while (pos + maxDim < length)
        {
            // The last start snaps to length − maxDim so the final tile ends on the edge, and that
            // seam may overlap more than asked. For example, length 2500, maxDim 1000 and overlap
            // 100 give starts 0, 900 and 1500.
            pos = Math.Min(pos + step, length - maxDim);
            starts.Add(pos);
        }
        return starts;
    }
}
