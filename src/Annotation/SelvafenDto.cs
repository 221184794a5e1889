/*
 * Defines the shapes that a .selvafen annotation document is written to and read from with
 * System.Text.Json, mapping each property to a short JSON key. SelvafenDto is the root: a list of
 * ElementDto items, an optional CropDto and an integer stored under "step". ElementDto carries
 * every field any element kind might use, all optional except type and colour, so one list can
 * hold mixed kinds. Freehand points nest as PointDto records, and capture details travel
 * separately in SelvafenMetaDto.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Annotation;

/// <summary>Full .selvafen JSON document.</summary>
public sealed class SelvafenDto
{
    [JsonPropertyName("items")]       public List<ElementDto> Items       { get; set; }
    [JsonPropertyName("crop")]        public CropDto?         Crop        { get; set; }   // null = no crop
    /// <summary>
    /// Stored under the key "step", separate from the per-element "n" key on ElementDto.
    /// </summary>
    [JsonPropertyName("step")]        public int              StepCounter { get; set; }

    public SelvafenDto(List<ElementDto> items, CropDto? crop, int step)
    { Items = items; Crop = crop; StepCounter = step; }
    /// <summary>
    /// There are two public constructors and none is marked JsonConstructor, so System.Text.Json
    /// uses this parameterless one and then sets properties. A document without an "items" key
    /// therefore yields an empty list, not null.
    /// </summary>
    public SelvafenDto() { Items = []; }
}

public sealed class CropDto
{
    [JsonPropertyName("x")] public double X      { get; set; }
    [JsonPropertyName("y")] public double Y      { get; set; }
    [JsonPropertyName("w")] public double Width  { get; set; }
    [JsonPropertyName("h")] public double Height { get; set; }

    public CropDto(double x, double y, double w, double h) { X=x; Y=y; Width=w; Height=h; }
    /// <summary>
    /// Gives the deserializer a parameterless constructor; X, Y, Width and Height stay 0 until the
    /// JSON sets them.
    /// </summary>
    public CropDto() { }
}

/// <summary>Flat record for all element types.</summary>
public sealed class ElementDto
{
    /// <summary>
    /// The null! initializer only silences nullability warnings. An element read from JSON that
    /// lacks "t" or "c" keeps Type or Color null.
    /// </summary>
    [JsonPropertyName("t")]   public string Type { get; set; } = null!;
    [JsonPropertyName("c")]   public string Color { get; set; } = null!;
    [JsonPropertyName("w")]   public double? Width { get; set; }
    [JsonPropertyName("x1")]  public double? X1 { get; set; }
    [JsonPropertyName("y1")]  public double? Y1 { get; set; }
    [JsonPropertyName("x2")]  public double? X2 { get; set; }
    [JsonPropertyName("y2")]  public double? Y2 { get; set; }
    [JsonPropertyName("inv")] public bool? Inverted { get; set; }
    [JsonPropertyName("hl")]  public bool? IsHighlighter { get; set; }
    [JsonPropertyName("pts")] public List<PointDto>? Points { get; set; } // freehand points
    [JsonPropertyName("str")] public string? Text { get; set; }
    [JsonPropertyName("fs")]  public double? FontSize { get; set; }
    [JsonPropertyName("ah")]  public bool? AutoHeight { get; set; }
    [JsonPropertyName("tx")]  public double? TailX { get; set; }          // callout tail end X
    [JsonPropertyName("ty")]  public double? TailY { get; set; }          // callout tail end Y
    [JsonPropertyName("anc")] public string? AnchorSide { get; set; }     // callout tail side
    [JsonPropertyName("cid")] public string? CalloutId { get; set; }
    [JsonPropertyName("n")]   public int? StepNumber { get; set; }         // step-counter element number
    [JsonPropertyName("pii")] public bool? AutoDetected { get; set; }

    /// <summary>
    /// Elements built here never have a null Width, Inverted or IsHighlighter, but deserialized
    /// ones can. AutoDetected is not a parameter; the serializer sets it on redactions.
    /// </summary>
    public ElementDto(string type, string color, double width,
        double? X1=null, double? Y1=null, double? X2=null, double? Y2=null,
        bool Inverted=false, bool IsHighlighter=false, List<PointDto>? Points=null,
        string? Text=null, double? FontSize=null, bool? AutoHeight=null,
        double? TailX=null, double? TailY=null, string? AnchorSide=null, string? CalloutId=null,
        int? StepNumber=null)
    {
        Type = type; Color = color; Width = width;
        // The parameters share the property names, so this. is needed to assign the properties
        // rather than the parameters.
        this.X1=X1; this.Y1=Y1; this.X2=X2; this.Y2=Y2;
        this.Inverted=Inverted; this.IsHighlighter=IsHighlighter; this.Points=Points;
        this.Text=Text; this.FontSize=FontSize; this.AutoHeight=AutoHeight;
        this.TailX=TailX; this.TailY=TailY; this.AnchorSide=AnchorSide; this.CalloutId=CalloutId;
        this.StepNumber=StepNumber;
    }
    /// <summary>
    /// Used by the deserializer; every optional field stays null unless its key appears.
    /// </summary>
    public ElementDto() { }
}

/// <summary>
/// Has no JsonPropertyName attributes, so points use the keys X, Y and P. A point built in code
/// without P gets 0.5.
/// </summary>
public sealed record PointDto(double X, double Y, double P = 0.5);

/// <summary>Record for capture metadata in .selvafen files.</summary>
public sealed record SelvafenMetaDto(
    [property: JsonPropertyName("sourceLabel")] string SourceLabel,
    [property: JsonPropertyName("capturedAt")] DateTimeOffset CapturedAt,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("pixelWidth")] int PixelWidth = 0,
    [property: JsonPropertyName("pixelHeight")] int PixelHeight = 0,
    [property: JsonPropertyName("description")] string? Description = null);
