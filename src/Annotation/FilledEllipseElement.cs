/*
 * Immutable record holding an id, a color and two coordinate pairs, passing id and color to
 * AnnotationElement.
 */
namespace MelbeNor.Annotation;

public sealed record FilledEllipseElement(string Id, System.Windows.Media.Color DrawColor, double X1, double Y1, double X2, double Y2) : AnnotationElement(Id, DrawColor);
