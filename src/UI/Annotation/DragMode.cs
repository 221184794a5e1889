using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelbeNor.Annotation;
using WpfPoint = System.Windows.Point;

namespace MelbeNor.UI.Annotation;

/// <summary>Estado de un arrastre en curso (modo de edición).</summary>
internal sealed record DragMode(DragKind Kind, WpfPoint Start,
    List<string> Ids, List<AnnotationElement> Originals)
{
    /// <summary>
    /// Defaults to Start, so a new drag has zero displacement until a copy sets Current.
    /// </summary>
    public WpfPoint Current { get; init; } = Start;
}
