using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// Corps de <c>POST /api/v1/me/consents</c> (SSOT v8.0.0). Le serveur lit
/// l'identité depuis le cookie <c>vm_access</c>/<c>vm_refresh</c> (posés
/// par l'échange de code), pas depuis un body — la signature est donc
/// strictement ces 3 champs.
/// </summary>
internal sealed record TermsAcceptRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("consent_method")] string ConsentMethod);

/// <summary>
/// Réponse de <c>POST /api/v1/me/consents</c>. Le serveur peut répondre
/// avec <c>already: true</c> si le couple (user, version, purpose) a déjà
/// été enregistré — un succès idempotent qu'on traite comme tel côté
/// client (voir <see cref="Services.TermsService"/>).
/// </summary>
internal sealed record TermsAcceptResponse(
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("consent_id")] int? ConsentId,
    [property: JsonPropertyName("already")] bool? Already,
    [property: JsonPropertyName("error")] string? Error);
