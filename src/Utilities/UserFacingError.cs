using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MelbeNor.Core.Privacy;
using MelbeNor.Network;

namespace MelbeNor.Utilities;

/// <summary>
/// Renders a raised exception as a sentence a person can act on. The thrown message
/// is often a raw status code or a privacy-gate internality, so surfacing it verbatim
/// makes the app look broken and hides what to do next.
/// </summary>
internal static class UserFacingError
{
    /// <summary>
    /// Output is "&lt;action&gt; — &lt;reason&gt;", or "&lt;action&gt;. Please try again." for
    /// anything unrecognised. Cases match top to bottom, so the first matching case wins.
    /// </summary>
    internal static string Describe(Exception ex, string action)
    {
        switch (ex)
        {
            // Carries its own customer-facing sentence by design.
            case SopShareRefusedException refused:
                return $"{action} — {refused.Message}";

            case SopFileSyncException fileSync:
                return $"{action} — {fileSync.Message}";

            // OdooException with a status other than 401, 403 or 404 falls to a later case or the
            // default, so its raw message is never shown.
            case OdooException { StatusCode: 401 }:
                return $"{action} — your session has expired. Please sign in again.";

            case OdooException { StatusCode: 403 }:
                return $"{action} — you don't have permission to do that. Contact your administrator if this seems wrong.";

            // For 404 the exception's own message is shown verbatim.
            case OdooException { StatusCode: 404 } odoo:
                return $"{action} — {odoo.Message}";

            case HttpRequestException:
            case SocketException:
                return $"{action} — couldn't reach the server. Check your internet connection and try again.";

            // HttpClient reports its timeout as TaskCanceledException, so it is described as a
            // timeout here.
            case TaskCanceledException:
            case TimeoutException:
                return $"{action} — the request timed out. Please try again.";

            default:
                return $"{action}. Please try again.";
        }
    }
}
