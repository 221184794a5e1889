using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// Spotlight element. Rectangle from (X1, Y1) to (X2, Y2) marking the region
/// to keep in focus.
/// </summary>
public sealed record SpotlightElement(
    string Id,
    double X1,
    double Y1,
    double X2,
    double Y2) : AnnotationElement(Id, Colors.Yellow);
