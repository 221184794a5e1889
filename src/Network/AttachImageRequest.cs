using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// Body for attaching a base64-encoded image to a server record.
/// </summary>
internal sealed record AttachImageRequest(
    [property: JsonPropertyName("data")]     string Data,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("res_model")] string ResModel,
    [property: JsonPropertyName("res_id")]   int    ResId);
