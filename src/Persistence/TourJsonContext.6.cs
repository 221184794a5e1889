using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeNor.Persistence
{
    // Source-generated JSON serialization for the tour model types, so the
    // call site needs no runtime reflection.
    //
    // Attributes on the model types (JsonPropertyName, etc) are honored by
    // the source generator; lists and value types reachable from these roots
    // get their metadata generated as well.

    [JsonSerializable(typeof(TourLocalMetadata))]
    [JsonSerializable(typeof(TourExportPayload))]
    [JsonSerializable(typeof(TourShot))]
    [JsonSerializable(typeof(TourTag))]
    [JsonSerializable(typeof(TourSection))]
    [JsonSerializable(typeof(TourRelatedLink))]
    [JsonSerializable(typeof(PushDirMetadata))]
    [JsonSerializable(typeof(PushDirStep))]
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal partial class TourJsonContext : JsonSerializerContext
    {
    }
}
