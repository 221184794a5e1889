using System.Text.Json.Serialization;
using MelbeNor.Persistence;

namespace MelbeNor.Persistence;

/// <summary>
/// The app's single JSON context. It covers the versioned tour archive payload, the
/// per-bundle <c>metadata.json</c>, and the push directory step list.
/// <para>
/// The context writes indented JSON and omits properties whose value is null.
/// </para>
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
[JsonSerializable(typeof(TourLocalMetadata))]
[JsonSerializable(typeof(TourExportPayload))]
[JsonSerializable(typeof(TourShot))]
[JsonSerializable(typeof(TourTag))]
[JsonSerializable(typeof(TourSection))]
[JsonSerializable(typeof(TourRelatedLink))]
[JsonSerializable(typeof(PushDirMetadata))]
[JsonSerializable(typeof(PushDirStep))]
partial class TourJsonContext : JsonSerializerContext
{
}
