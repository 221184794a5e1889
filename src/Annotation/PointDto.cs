namespace MelbeNor.Annotation;

/// <summary>
/// Representa un punto con coordenadas X e Y y un valor adicional P.
/// </summary>
public sealed record PointDto(
    double X,
    double Y,
    double P = 0.5);
