using System.Windows.Media;

namespace MelbeNor.Annotation;

/// <summary>
/// Base type for annotation elements.
/// </summary>
public abstract record AnnotationElement(string Id, Color DrawColor);
