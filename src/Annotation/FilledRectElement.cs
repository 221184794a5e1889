/*
 * Same shape as the ellipse record, with value equality over id, color and both points.
 */
namespace MelbeNor.Annotation;

public sealed record FilledRectElement(string Id, System.Windows.Media.Color DrawColor, double X1, double Y1, double X2, double Y2) : AnnotationElement(Id, DrawColor);
