using System.Diagnostics;
using System.Windows;
using Serilog;

namespace MelbeNor.Utilities;

/// <summary>
/// Opens documentation pages, logging the user in automatically.
/// Asks the server for a one-time /enter URL; if that fails or the returned URL is not
/// trusted, falls back to the plain page.
/// </summary>
internal static class DocsLinks
{
    public const string Base = "https://docs.caldafen.example";
    public const string Desktop = "/docs/desktop";
    public const string PrivacyPolicy = "/docs/legal/privacy-policy";
    public const string TermsAndConditions = "/docs/legal/terms-and-conditions";

    public static async Task OpenAsync(string path)
    {
        var plainUrl = Base + path;
        // The auto-login link is requested only when the app, a logged-in session and the API
        // client are all available; otherwise the plain page opens.
        if (System.Windows.Application.Current is App.CaldafenApp app
            && app.GetService<Core.Auth.AuthSession>() is { IsLoggedIn: true } session
            && app.GetService<Network.IOdooApiClient>() is { } client)
        {
            try
            {
                var autoLogin = await client.CreateDocsLinkAsync(path);
                // The returned URL comes from the server, so it is checked before being handed to
                // the shell.
                if (IsTrustedEntryUrl(autoLogin))
                {
                    Launch(autoLogin.AbsoluteUri);
                    return;
                }
                Log.Warning("Ignoring a docs link that does not point at the docs site");
            }
            catch (Exception ex)
            {
                // Any failure creating the link falls through to the plain page rather than
                // surfacing an error.
                Log.Information("No docs link ({Message}); opening the plain page", ex.Message);
            }
        }

        Launch(plainUrl);
    }

    /// <summary>
    /// The auto-login URL comes from the server and is opened in the user's browser, so accept
    /// only https, no userinfo, the docs host (or one of its subdomains), and the fixed /enter path.
    /// </summary>
    internal static bool IsTrustedEntryUrl(Uri url)
    {
        if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps)
            return false;
        if (!string.IsNullOrEmpty(url.UserInfo))
            return false;
        // Lower-cased so the comparison is case-insensitive. The leading dot in the suffix check
        // keeps a host like "evil-caldafen.example" from matching.
        var host = url.Host.ToLowerInvariant();
        if (host != "docs.caldafen.example" && !host.EndsWith(".caldafen.example", StringComparison.Ordinal))
            return false;
        // Exact path match: "/enter/" or "/enter/x" are rejected.
        return url.AbsolutePath == "/enter";
    }

    private static void Launch(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Browser launch can fail if no handler is registered; nothing actionable for the user
        }
    }
}
