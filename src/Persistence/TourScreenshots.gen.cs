#nullable enable
using System.Text.Json.Serialization;

namespace MelbeNor.Persistence;

/// <summary>Source-generated JSON metadata for tour and Push Dir export DTOs.</summary>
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
