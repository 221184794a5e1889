namespace MelbeNor.Persistence;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON context for the Tour / Push-Dir
/// serialization paths.
///
/// Serializer options baked in: WriteIndented=true and
/// DefaultIgnoreCondition=WhenWritingNull.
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
internal partial class TourJsonContext : JsonSerializerContext { }
