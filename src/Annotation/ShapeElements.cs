using System.Windows.Media;

namespace MelbeNor.Annotation;

// The drawn shapes of a .selvafen document, in canvas units (CanvasUnits.Width × Height).

/// <summary>One point of a freehand stroke; a pressure of 0 or less is drawn as 0.5.</summary>
public sealed record StrokePoint(double X, double Y, double Pressure);

public sealed record StrokeElement(
    string Id,
    Color DrawColor,
    double Width,
    bool IsHighlighter,
    IReadOnlyList<StrokePoint> Points) : AnnotationElement(Id, DrawColor);

public sealed record ArrowElement(
    string Id,
    Color DrawColor,
    double Width,
    double X1,
    double Y1,
    double X2,
    double Y2,
    bool Inverted = false) : AnnotationElement(Id, DrawColor);

public sealed record LineElement(string Id, Color DrawColor, double Width, double X1, double Y1, double X2, double Y2) : AnnotationElement(Id, DrawColor);

public sealed record EllipseElement(string Id, Color DrawColor, double Width, double X1, double Y1, double X2, double Y2) : AnnotationElement(Id, DrawColor);

public sealed record BlurElement(
    string Id,
    double X1,
    double Y1,
    double X2,
    double Y2) : AnnotationElement(Id, Colors.Black);

public sealed record CalloutElement(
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

/// <summary>The visible part of the canvas. A class, so a renderer can be handed none.</summary>
public sealed record CropRect(double X, double Y, double Width, double Height)
{
    public static CropRect Full { get; } = new(0, 0, CanvasUnits.Width, CanvasUnits.Height);
}

/// <summary>What undo, redo and autosave keep of a document.</summary>
public sealed record DocumentSnapshot(IReadOnlyList<AnnotationElement> Items, CropRect Crop, int StepCounter);
