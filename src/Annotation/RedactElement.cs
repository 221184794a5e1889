using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// Redact element. Rectangle from (X1, Y1) to (X2, Y2) covering the
/// underlying content. <see cref="AutoDetected"/> distinguishes user-drawn
/// redactions from automatically detected ones.
/// </summary>
public sealed record RedactElement(
    string Id,
    double X1,
    double Y1,
    double X2,
    double Y2,
    bool AutoDetected = false) : AnnotationElement(Id, Colors.Yellow);
