using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// Numbered step marker placed at a point on the capture.
/// </summary>
public sealed record StepElement(
    string Id,
    Color DrawColor,
    double X,
    double Y,
    int Number)
    : AnnotationElement(Id, DrawColor);
