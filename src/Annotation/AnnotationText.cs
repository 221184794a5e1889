using System;

namespace MelbeNor.Annotation;

/// <summary>
/// Active start-width rule for new text-bearing annotations: editing opens at
/// a readable column without freezing it as an upper bound.
/// </summary>
public static class AnnotationText
{
    public const double EdgeInset = 6;

    public const double MinWidth = 24;

    public static double StartWidth(double fontSize)
    {
        // Font 12 starts at 72; below 4 the 24 floor applies.
        return Math.Max(MinWidth, fontSize * 6);
    }
}
