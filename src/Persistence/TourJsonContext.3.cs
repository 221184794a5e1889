using System.Text.Json.Serialization;

namespace MelbeNor.Persistence;

/// <summary>
/// Native AOT-friendly JSON source-gen context for the types the app
/// (de)serializes.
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
// .pushdir manifest for self-contained recording bundles.
[JsonSerializable(typeof(PushDirMetadata))]
[JsonSerializable(typeof(PushDirStep))]
internal partial class TourJsonContext : JsonSerializerContext;
