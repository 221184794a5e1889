using System;
using System.IO;
using System.Linq;
using System.Threading;
using MelbeNor.Ipc;

namespace MelbeNor.App;

/// <summary>
/// Entscheidet beim Start, welchen Modus wir annehmen. Verhindert
/// Race zwischen native-host-Mode und UI-Mutex-Acquire.
/// </summary>
internal static class StartupArbiter
{
    internal const string MutexName = @"Global\MelbeNor_SingleInstance";

    /// <summary>
    /// Checks run in fixed priority: link, file, browser extension, running instance, tray. The
    /// first match wins even if later ones would also match.
    /// </summary>
    internal static StartupMode Decide(string[] args)
    {
        // Protokoll-Aktivierung hat Vorrang vor allen anderen Modi.
        if (args.Any(a => a.StartsWith("caldafen-desktop://", StringComparison.OrdinalIgnoreCase)))
        {
            return StartupMode.ProtocolActivation;
        }

        // Datei-Öffnung hat Vorrang vor dem NM-Host-Mode, da der User explizit eine Datei öffnen möchte.
        if (TryGetOpenablePath(args) is not null)
        {
            return StartupMode.FileOpen;
        }

        if (IsNativeMessagingLaunch(args))
        {
            return StartupMode.NativeMessagingHost;
        }

        // Versuche das Mutex zu öffnen, OHNE es zu inkrementieren; bei Erfolg
        // läuft schon eine Instanz.
        if (Mutex.TryOpenExisting(MutexName, out var existing))
        {
            // Only the handle is released here; the mutex stays held by the running instance.
            existing.Dispose();
            return StartupMode.AlreadyRunning;
        }

        return StartupMode.Tray;
    }

    internal static string? TryGetOpenablePath(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.IsNullOrEmpty(arg)) continue;
            // Anything starting with a dash or slash is skipped as a switch, so a path written
            // with a leading slash is never opened.
            if (arg.StartsWith('-') || arg.StartsWith('/')) continue; // Argument-Schalter ignorieren

            // GetExtension returns an empty string when there is none, so Equals is safe on every
            // non-empty argument.
            var ext = Path.GetExtension(arg);
            if ((ext.Equals(".foxtour", StringComparison.OrdinalIgnoreCase) || 
                 ext.Equals(".selvafen", StringComparison.OrdinalIgnoreCase)) && 
                File.Exists(arg))
            {
                return arg;
            }
        }

        return null;
    }

    private static bool IsNativeMessagingLaunch(string[] args)
    {
        // Chrome / Edge NM-Manifest gibt `allowed_origins` — beim Spawn begleitet
        // der Browser eine URL der Form `chrome-extension://<id>`.
        foreach (var arg in args)
        {
            if (arg.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (arg.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A parent window switch alone also counts as an extension launch, even without an
            // extension origin argument.
            if (arg.StartsWith("--parent-window=", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
