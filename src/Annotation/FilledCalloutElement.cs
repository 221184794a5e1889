using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// FilledCallout element. Box from (X1, Y1) to (X2, Y2) filled with the
/// draw color, with an optional tail aimed at (TailX, TailY) and optional
/// text inside the box. AnchorSide / CalloutId default to null/empty when
/// not supplied.
/// </summary>
public sealed record FilledCalloutElement(
    string Id,
    Color DrawColor,
    double Width,
    double X1,
    double Y1,
    double X2,
    double Y2,
    string Text = "",
    double? TailX = null,
    double? TailY = null,
    string? AnchorSide = null,
    string CalloutId = "") : AnnotationElement(Id, DrawColor);
