using System.Text.Json.Serialization;

namespace MelbeNor.Persistence;

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TourLocalMetadata))]
[JsonSerializable(typeof(TourExportPayload))]
[JsonSerializable(typeof(TourShot))]
[JsonSerializable(typeof(TourTag))]
[JsonSerializable(typeof(TourSection))]
[JsonSerializable(typeof(TourRelatedLink))]
[JsonSerializable(typeof(PushDirMetadata))]
[JsonSerializable(typeof(PushDirStep))]
internal partial class TourJsonContext : JsonSerializerContext
{
}
