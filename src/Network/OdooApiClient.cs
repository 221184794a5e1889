namespace MelbeNor.Network;

/// <summary>
/// The HTTP client for the Odoo server's MelbeNor module.
/// </summary>
internal sealed partial class OdooApiClient
{
    /// <summary>
    /// The form the app keeps a server address in: trimmed, https:// when no scheme is given, and
    /// no trailing slash. Blank input gives "".
    /// </summary>
    internal static string NormalizeServerUrl(string serverUrl)
    {
        var url = serverUrl.Trim();
        if (url.Length == 0) return "";
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        return url.TrimEnd('/');
    }
}
