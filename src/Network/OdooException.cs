namespace MelbeNor.Network;

/// <summary>
/// Typed failure for an Odoo JSON-RPC error or a transport problem. The
/// message is always safe to show the end user; <see cref="StatusCode"/>
/// carries the HTTP status when there is one (for example 401
/// authentication error, 403 wrong company, 404 missing module) so the
/// UI can phrase the failure meaningfully. A cancelled operation is NOT
/// wrapped - the caller's cancellation propagates untouched.
/// Mirrors the Delphi <c>EOdooError</c>.
/// </summary>
internal sealed class OdooException : Exception
{
    internal OdooException(string message, int? statusCode = null, string? body = null)
        : base(message)
    {
        Body = body;
        // Null when the failure has no HTTP status, for example a transport error or a JSON-RPC
        // error returned with a success response.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Read-only after construction; the message alone is what the user sees.
    /// </summary>
    internal int? StatusCode { get; }

    /// <summary>The raw response text, when the server sent one.</summary>
    internal string? Body { get; }
}
