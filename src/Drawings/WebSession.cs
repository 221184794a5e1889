using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

/// The answer to a web-session request: a URL to open, and how long it stays valid (seconds).
internal sealed record WebSessionResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn);

// ─── Shapes that are loose about types ───────────────────────────────────────────

/// Text that arrived as a number is still text; booleans and null read as empty.
internal sealed class LooseStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Opting in sends JSON null through Read, so a null token becomes an empty string rather than
    /// a null property.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Arrays and objects throw, so a structurally wrong reply still fails to deserialize.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number => reader.TryGetInt64(out var whole)
                                        ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                        : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null => string.Empty,
            _ => throw new JsonException("Expected text"),
        };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}

/// Numbers that arrive as numbers or as strings; anything else reads as 0.
internal sealed class LooseInt64Converter : JsonConverter<long>
{
    /// <summary>
    /// Opting in makes JSON null read as 0 instead of being handed to the default handling.
    /// </summary>
    public override bool HandleNull => true;

    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt64(),
            JsonTokenType.String => long.TryParse(reader.GetString(),
                                        System.Globalization.NumberStyles.Integer,
                                        System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0,
            JsonTokenType.True or JsonTokenType.False or JsonTokenType.Null => 0,
            _ => throw new JsonException("Expected a number"),
        };

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
