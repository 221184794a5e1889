/*
 * Finds an installed Chromium-based browser executable and launches it with a URL.
 * PreferredChromium first reads the user's default https ProgId. If that ProgId begins with one of
 * the known ProgIds and the browser's executable can be located, that browser is returned.
 * Otherwise Known is walked in order and the first installed browser wins. Executables are found
 * through the App Paths registry keys, current user before local machine, and registry errors turn
 * into null results.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace MelbeNor.Utilities;

/// <summary>
/// Finds an installed Chromium browser so MeterCapture Web opens in Chrome/Edge/Brave.
/// The default browser wins when it is Chromium-based and installed; otherwise we fall
/// through a preference list.
/// </summary>
internal static class ChromiumBrowserDetector
{
    internal sealed record Browser(string Name, string ExePath);

    /// <summary>
    /// Array order sets the fallback preference; each ProgId is matched as a case-insensitive
    /// prefix of the default ProgId.
    /// </summary>
    private static readonly (string Exe, string ProgId, string Name)[] Known =
    [
        ("chrome.exe", "ChromeHTML", "Google Chrome"),
        ("msedge.exe", "MSEdgeHTM", "Microsoft Edge"),
        ("brave.exe", "BraveHTML", "Brave")
    ];

    internal static Browser? PreferredChromium()
    {
        var defaultProgId = DefaultHttpsProgId();
        if (defaultProgId is not null)
        {
            foreach (var entry in Known)
            {
                // A default browser that is not in Known skips the whole loop and leaves the
                // choice to the fallback below.
                if (!defaultProgId.StartsWith(entry.ProgId, StringComparison.OrdinalIgnoreCase))
                    continue;
                var exe = ExePathFor(entry.Exe);
                if (exe is not null)
                    return new Browser(entry.Name, exe);
            }
        }

        foreach (var entry in Known)
        {
            var exe = ExePathFor(entry.Exe);
            if (exe is not null)
                return new Browser(entry.Name, exe);
        }
        // Null when none of the known browsers is registered; the caller has to handle that.
        return null;
    }

    /// <summary>Launches the browser detached; UseShellExecute avoids stdout/stderr plumbing.</summary>
    internal static void Open(string url, Browser browser)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = browser.ExePath,
            Arguments = url,
            UseShellExecute = true
        });
    }

    private static string? DefaultHttpsProgId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice");
            return key?.GetValue("ProgId") as string;
        }
        catch
        {
            return null;
        }
    }

    private static string? ExePathFor(string exe)
    {
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(
                    $@"Software\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
                // The unnamed default value holds the executable path; File.Exists rejects entries
                // whose file is gone.
                if (key?.GetValue(null) is string path && File.Exists(path))
                    return path;
            }
            catch
            {
                // Missing key or access error; try next hive
            }
        }
        return null;
    }
}
