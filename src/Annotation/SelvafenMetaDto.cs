namespace MelbeNor.Annotation;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Metadatos opcionales embebidos en el <c>SelvafenFile</c>.
/// </summary>
public sealed record SelvafenMetaDto(
    [property: JsonPropertyName("sourceLabel")]  string   SourceLabel,
    [property: JsonPropertyName("capturedAt")]   DateTimeOffset CapturedAt,
    [property: JsonPropertyName("format")]       string   Format,
    [property: JsonPropertyName("pixelWidth")]   int      PixelWidth  = 0,
    [property: JsonPropertyName("pixelHeight")]  int      PixelHeight = 0,
    [property: JsonPropertyName("description")]  string?  Description = null);
