using System.Text.Json.Serialization;
using MelbeNor.Drawings;

namespace MelbeNor.Network;

/// <summary>
/// Réponse de <c>POST /api/v1/auth/exchange-token</c>. Le serveur ignore
/// <c>code_verifier</c> dans le corps (la vérification est faite côté
/// redirect_uri) pour ce flux loopback en V1 — voir la note dans
/// <c>AuthModels.cs</c>. <c>UserId</c> voyage ici pour que l'application
/// puisse hydrater la session sans faire un second appel
/// <c>GET /user:GetUser</c>.
/// </summary>
internal sealed record TokenExchangeResponse(
    [property: JsonPropertyName("api_key")] string ApiKey,
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("user_name")] string UserName,
    [property: JsonPropertyName("employee_name")] [property: JsonConverter(typeof(LooseStringConverter))] string EmployeeName,
    [property: JsonPropertyName("db")] string Db);
