using System.Text.Json.Serialization;

namespace MelbeNor.Network
{
    /// <summary>
    /// Request model for the consent accept endpoint.
    /// </summary>
    internal sealed record TermsAcceptRequest(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("purpose")] string Purpose,
        [property: JsonPropertyName("consent_method")] string ConsentMethod
    );

    /// <summary>
    /// Response model for the consent accept endpoint.
    /// </summary>
    internal sealed record TermsAcceptResponse(
        [property: JsonPropertyName("ok")] bool? Ok,
        [property: JsonPropertyName("consent_id")] int? ConsentId,
        [property: JsonPropertyName("already")] bool? Already,
        [property: JsonPropertyName("error")] string? Error
    );
}
