/*
 * Defines the JSON bodies exchanged for uploading a photo, updating a line and submitting a
 * detail, with snake_case property names. Optional request fields are left out of the JSON when
 * null. Response ids and states go through lenient converters so that differently shaped server
 * values still deserialize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelbeNor.Drawings;

namespace MelbeNor.Network;

internal sealed record DcrPhotoUploadRequest(
    [property: JsonPropertyName("detail_id")] int DetailId,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("mimetype")] string Mimetype,
    [property: JsonPropertyName("client_uuid")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ClientUuid);

internal sealed record DcrPhotoUploadResponse(
    [property: JsonPropertyName("attachment_id")] int AttachmentId,
    [property: JsonPropertyName("client_uuid"), JsonConverter(typeof(LooseStringConverter))] string? ClientUuid,
    [property: JsonPropertyName("duplicate")] bool? Duplicate);

internal sealed record DcrLineUpdateRequest(
    [property: JsonPropertyName("line_id")] int LineId,
    [property: JsonPropertyName("title")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Title = null,
    [property: JsonPropertyName("description")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description = null,
    [property: JsonPropertyName("activity_type")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActivityType = null,
    [property: JsonPropertyName("category_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? CategoryId = null);

internal sealed record DcrLineUpdateResponse(
    [property: JsonPropertyName("line_id")] int LineId,
    [property: JsonPropertyName("updated")] List<string> Updated);

internal sealed record DcrSubmitRequest(
    [property: JsonPropertyName("detail_id")] int DetailId);

internal sealed record DcrSubmitResponse(
    [property: JsonPropertyName("detail_id"), JsonConverter(typeof(OdooMany2OneIdConverter))] int? DetailId,
    [property: JsonPropertyName("state"), JsonConverter(typeof(LooseStringConverter))] string? State);

internal sealed class OdooMany2OneIdConverter : JsonConverter<int?>
{
    /// <summary>
    /// Without this the serializer would handle JSON null itself; with it, Read also receives null
    /// tokens and Write receives null values.
    /// </summary>
    public override bool HandleNull => true;

    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // A number outside Int32 range or with a fraction yields null instead of throwing.
                return reader.TryGetInt32(out var n) ? n : null;
            case JsonTokenType.String:
                return int.TryParse(
                    reader.GetString(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var s)
                    ? s
                    : null;
            // Only the first element is used, and only if it is an Int32 number: [7, "Name"] gives
            // 7, while ["x", 5] or [] gives null.
            case JsonTokenType.StartArray:
            {
                int? first = null;
                var i = 0;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    if (i == 0 && reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var id))
                        first = id;
                    i++;
                    // Skip moves past a nested array or object element as a whole, so the loop's
                    // next Read lands on the following element.
                    reader.Skip();
                }

                return first;
            }
            // Boolean tokens are read as "no id", the same as null.
            case JsonTokenType.Null:
            case JsonTokenType.True:
            case JsonTokenType.False:
                return null;
            default:
                // Objects and any other token type are rejected.
                throw new JsonException("Expected an id");
        }
    }

    /// <summary>
    /// Always writes a bare number or null, so an array read as [7, "Name"] is written back as 7.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        if (value is { } id)
            writer.WriteNumberValue(id);
        else
            writer.WriteNullValue();
    }
}
