using System.Text.Json.Serialization;

namespace MelbeNor.Network
{
    /// <summary>
    /// Response model for the token exchange endpoint.
    /// </summary>
    internal sealed record TokenExchangeResponse(
        [property: JsonPropertyName("api_key")] string ApiKey,
        [property: JsonPropertyName("user_id")] int UserId,
        [property: JsonPropertyName("user_name")] string UserName,
        [property: JsonPropertyName("employee_id")] int? EmployeeId,
        [property: JsonPropertyName("employee_name")] [property: JsonConverter(typeof(MelbeNor.Drawings.LooseStringConverter))] string? EmployeeName,
        [property: JsonPropertyName("db")] string? Db
    );
}
