#nullable enable

namespace MelbeNor.Drawings
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(OfflineManifest))]
    internal partial class OfflineDrawingsJsonContext : JsonSerializerContext
    {
    }
}
