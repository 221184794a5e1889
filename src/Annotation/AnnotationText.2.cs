using System;

namespace MelbeNor.Annotation;

/// <summary>Text annotation placement policy (project-092), shared by the renderer and the
/// Annotate editor.</summary>
public static class AnnotationText
{
    /// <summary>Text-to-rect inset in px.</summary>
    public const double EdgeInset = 6;

    /// <summary>
    /// Starting width is six font-size units, floored at MinWidth: size 12 gives 72, size 3 gives
    /// 24.
    /// </summary>
    public static double StartWidth(double fontSize) => Math.Max(MinWidth, fontSize * 6);
    public const double MinWidth = 24;
}
