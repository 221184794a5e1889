/*
 * Text annotation record holding an id, colour, rectangle, font size and text; Text defaults to
 * empty and AutoHeight to true.
 */
using System.Windows.Media;

namespace MelbeNor.Annotation;

public sealed record TextElement(
    string Id, Color DrawColor, double X, double Y, double W, double H,
    double FontSize, string Text = "", bool AutoHeight = true)
    : AnnotationElement(Id, DrawColor);
