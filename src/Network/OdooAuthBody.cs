using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// The <c>params</c> object for <c>/web/session/authenticate</c>.
/// </summary>
internal sealed record OdooAuthParams(
    [property: JsonPropertyName("db")] string Db,
    [property: JsonPropertyName("login")] string Login,
    [property: JsonPropertyName("password")] string Password);

/// <summary>
/// Odoo JSON-RPC envelope: <c>{"jsonrpc":"2.0","method":"call","params":{...}}</c>.
/// </summary>
internal sealed record OdooAuthBody(
    [property: JsonPropertyName("jsonrpc")] string Jsonrpc,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("params")] OdooAuthParams Params);
