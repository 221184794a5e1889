namespace MelbeNor.Annotation
{
    /// <summary>
    /// Source-generated JsonSerializerContext for the annotation wire types.
    /// Avoids the reflection-based serializer.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelbeNor.Annotation.SelvafenDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelbeNor.Annotation.ElementDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelbeNor.Annotation.PointDto))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelbeNor.Annotation.SelvafenMetaDto))]
    internal partial class SelvafenJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
