/*
 * Record like the other two, adding a Width value before its two coordinate pairs.
 */
namespace MelbeNor.Annotation;

public sealed record RectElement(string Id, System.Windows.Media.Color DrawColor, double Width, double X1, double Y1, double X2, double Y2) : AnnotationElement(Id, DrawColor);
