namespace MelbeNor.Annotation;

/// <summary>
/// The fixed drawing space annotation coordinates are stored in. They belong with
/// the coordinates, not with the canvas control that draws them.
/// </summary>
public static class CanvasUnits
{
    /// <summary>
    /// 1000 by 625 is a 16:10 space, whatever the screenshot's pixel size.
    /// </summary>
    public const double Width = 1000.0;
    public const double Height = 625.0;
}
