/*
 * Writes per-user registry keys so Windows launches this executable with the activating
 * caldafen-desktop URI as its argument. Keys are created or overwritten, and any failure is logged
 * as a warning and not rethrown.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MelbeNor.App;

/// <summary>
/// Registers the caldafen-desktop:// URI scheme in HKCU\Software\Classes.
/// Idempotent, safe to re-run.
/// </summary>
internal static class UriSchemeRegistrar
{
    private const string SchemeName = "caldafen-desktop";

    internal static void EnsureRegistered(ILogger logger)
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule!.FileName!;

            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{SchemeName}");
            key.SetValue("", "URL:caldafen-desktop Protocol");
            key.SetValue("URL Protocol", "");

            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exePath}\",1");

            using var cmd = key.CreateSubKey(@"shell\open\command");
            // The quoted %1 is replaced with the full URI at launch, which the startup arbiter
            // then detects by its prefix.
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");

            logger.LogInformation("URI scheme {Scheme}:// registered successfully.", SchemeName);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to register URI scheme {Scheme}://", SchemeName);
        }
    }
}
