namespace MelbeNor.Persistence;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON context for tour export payloads. Using source generation
/// instead of reflection-based serialization avoids IL2026/IL3050 AOT/trimmer warnings
/// and improves startup performance.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(TourLocalMetadata))]
[JsonSerializable(typeof(TourExportPayload))]
[JsonSerializable(typeof(TourShot))]
[JsonSerializable(typeof(TourTag))]
[JsonSerializable(typeof(TourSection))]
[JsonSerializable(typeof(TourRelatedLink))]
[JsonSerializable(typeof(PushDirMetadata))]
[JsonSerializable(typeof(PushDirStep))]
internal partial class TourJsonContext : JsonSerializerContext;
