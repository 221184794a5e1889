namespace MelbeNor.Annotation;

/// <summary>
/// Values follow declaration order, so inserting a member shifts every later one.
/// </summary>
public enum AnnotationTool
{
    Select,
    Pen,
    Highlighter,
    Arrow,
    Line,
    Text,
    Callout,
    FilledCallout,
    Step,
    Rectangle,
    FilledRect,
    Ellipse,
    FilledEllipse,
    Blur,
    /// <summary>Blur the whole image except the spot you press and drag a box around.</summary>
    Spotlight,
    Redact,
    Crop
}
