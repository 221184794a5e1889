namespace MelbeNor.Network;

/// <summary>Result of one proxied verb.</summary>
internal sealed record OdooProxyResult(bool Ok, int Status, string BodyJson, string? Error)
{
    /// <summary>The server refused the API key.</summary>
    internal bool KeyRejected => Status == 401;
}
