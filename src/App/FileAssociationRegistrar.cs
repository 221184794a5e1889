using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MelbeNor.App;

/// <summary>
/// Registers .selvafen (annotation) and .foxtour (SOP tour) files in HKCU\Software\Classes so
/// Explorer opens them with this program. Idempotent, safe to re-run; no elevation needed.
/// </summary>
internal static class FileAssociationRegistrar
{
    private static readonly (string Extension, string ProgId, string Description)[] FileTypes =
    {
        (".selvafen", "MelbeNor.Selvafen", "Caldafen Desktop annotation"),
        (".foxtour", "MelbeNor.FoxTour", "Caldafen Desktop SOP tour"),
    };

    internal static void EnsureRegistered(ILogger logger)
    {
        // Failures are only logged, so startup goes on without the associations.
        try
        {
            // Written each time, so a moved install points the files at its new location.
            var exePath = Process.GetCurrentProcess().MainModule!.FileName!;
            foreach (var (extension, progId, description) in FileTypes)
            {
                using (var ext = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}"))
                    ext.SetValue("", progId);

                using var type = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}");
                type.SetValue("", description);
                using (var icon = type.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", $"\"{exePath}\",0");
                // The quoted %1 passes the path as one argument, which StartupArbiter.Decide reads.
                using var open = type.CreateSubKey(@"shell\open\command");
                open.SetValue("", $"\"{exePath}\" \"%1\"");
            }
            logger.LogInformation("File types .selvafen and .foxtour registered.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to register the .selvafen and .foxtour file types");
        }
    }
}
