using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// Editable text annotation with its box position, size, font size and
/// whether its height follows the text.
/// </summary>
public sealed record TextElement(
    string Id,
    Color DrawColor,
    double X,
    double Y,
    double W,
    double H,
    double FontSize,
    string Text = "",
    bool AutoHeight = true)
    : AnnotationElement(Id, DrawColor);
