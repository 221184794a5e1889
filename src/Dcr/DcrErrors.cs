using MelbeNor.Network;

namespace MelbeNor.Dcr;

// The sync engine's triage, in one place.
//
// A connection that cannot get through, a login that has expired, a rate limit or a server
// error (408/429/5xx) means "try again later". Anything else the server has looked at and
// rejected — a 400 about a field, a 403 about the report, a 409 about a report that was
// already submitted — will be rejected the same way next cycle too, so it is shown and left.
//
// One deliberate exclusion from "connection problem": 413 Payload Too Large (a photo over the
// server's size limit). Retrying the same oversized photo can never start succeeding, so it
// is a refusal — shown once, row marked "error".
internal static class DcrErrors
{
    /// <summary>
    /// No status code (null or 0) means no HTTP answer came back. TaskCanceledException counts too,
    /// so callers add !ct.IsCancellationRequested to let their own cancellation through.
    /// </summary>
    public static bool IsConnectionProblem(Exception ex) => ex switch
    {
        OdooException o => o.StatusCode is null or 0 or 401 or 408 or 429 || o.StatusCode >= 500,
        HttpRequestException or TaskCanceledException or TimeoutException or System.IO.IOException => true,
        _ => false,
    };

    // A server that has looked at the report and rejected it — the same answer it will give
    // next cycle, so it is shown and left rather than retried.
    //
    // Narrower than "not a connection problem": a 3xx (server moved on / nothing to
    // authenticate at that URL) is neither retryable nor treated as success, and must not
    // be filed as a refusal to send either.
    public static bool IsRefusal(Exception ex) =>
        ex is OdooException { StatusCode: { } code and >= 400 and < 500 } && !IsConnectionProblem(ex);

    // This Caldafen server is older (or newer) than the report — it has no report route.
    // Never retryable; raised as IsUnavailable rather than a refusal.
    public static bool IsMissingRoute(Exception ex) => ex is OdooException { StatusCode: 404 };

    /// <summary>
    /// A 404 during a push is a refusal, so it lands here as the report or activity being gone.
    /// </summary>
    public static string RefusalMessage(Exception ex) =>
        (ex as OdooException)?.StatusCode switch
        {
            403 => "You don't have permission to change this report.",
            404 => "Caldafen no longer has this report or activity.",
            409 => "The report was already submitted, so Caldafen didn't take this.",
            413 => "This is too large to send.",
            _   => "Caldafen didn't accept this.",
        };
}
