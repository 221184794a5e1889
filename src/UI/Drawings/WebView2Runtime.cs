using Microsoft.Web.WebView2.Core;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// Whether the machine has the Microsoft Edge WebView2 runtime — the renderer that draws the page.
///
/// The runtime ships with Windows 11 and with the Edge browser, so it is usually already present.
/// A standalone Windows machine may not have it, and the evergreen runtime cannot be redistributed
/// with the installer, so the app must be able to say "not installed" rather than failing blank.
/// </summary>
internal static class WebView2Runtime
{
    /// <summary>The evergreen bootstrapper link from Microsoft — fetches the latest runtime.</summary>
    public const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>Returns false when no runtime is installed.</summary>
    public static bool IsAvailable(out string version)
    {
        // The version query throws when no runtime is installed; both that and an empty string
        // count as missing, so callers can show a prompt instead of a blank view.
        try
        {
            version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return !string.IsNullOrEmpty(version);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Callers read the version only when the result is true; null here is never meant to
            // be shown.
            version = null!;
            return false;
        }
    }

    /// <summary>Kept under the app's own local data folder so it stays writable.</summary>
    public static string UserDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeNor", "WebView2");
}
