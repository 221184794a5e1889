using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace MelbeNor.App;

/// <summary>
/// Decides how this process should start up.
/// </summary>
internal static class StartupArbiter
{
    /// <summary>
    /// The "Global\" prefix puts the name in the machine-wide namespace, so instances in other
    /// sessions are detected too.
    /// </summary>
    internal const string MutexName = "Global\\MelbeNor_SingleInstance";

    /// <summary>
    /// The order matters. Link, file and extension launches are checked before the mutex, so they
    /// win even when another instance is running.
    /// </summary>
    internal static StartupMode Decide(string[] args)
    {
        // 1. URI scheme activation (caldafen-desktop://...)
        if (args.Any(a => a.StartsWith("caldafen-desktop://", StringComparison.OrdinalIgnoreCase)))
            return StartupMode.ProtocolActivation;

        // 2. File open (invoked from Explorer with a capture/tour file)
        if (TryGetOpenablePath(args) != null)
            return StartupMode.FileOpen;

        // 3. Chrome/Firefox extension host mode
        //    Chrome launches: ExePath "chrome-extension://ID/" --parent-window=HWND
        //    Firefox launches: ExePath "moz-extension://ID/"
        if (IsNativeMessagingLaunch(args))
            return StartupMode.NativeMessagingHost;

        // 4. Already running?
        if (Mutex.TryOpenExisting(MutexName, out var existing))
        {
            // Only the mutex's existence is tested. The handle is released at once, and this
            // process never takes ownership.
            existing.Dispose();
            return StartupMode.AlreadyRunning;
        }
        return StartupMode.Tray;
    }

    internal static string? TryGetOpenablePath(string[] args)
    {
        foreach (var a in args)
        {
            // Switches starting with '-' or '/' are skipped.
            if (string.IsNullOrEmpty(a) || a.StartsWith('-') || a.StartsWith('/')) continue;
            var ext = Path.GetExtension(a);
            // The extension check ignores case and the file must exist. The first match wins, and
            // with none the result is null.
            if ((ext.Equals(".foxtour", StringComparison.OrdinalIgnoreCase) ||
                 ext.Equals(".selvafen",  StringComparison.OrdinalIgnoreCase)) && File.Exists(a))
                return a;
        }
        return null;
    }

    /// <summary>
    /// A single matching argument is enough.
    /// </summary>
    private static bool IsNativeMessagingLaunch(string[] args)
    {
        foreach (var a in args)
        {
            // Chrome: positional arg is the chrome-extension URL
            if (a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
                return true;
            // Firefox: positional arg is the moz-extension URL
            if (a.StartsWith("moz-extension://", StringComparison.OrdinalIgnoreCase))
                return true;
            // Chrome also passes --parent-window=HWND
            if (a.StartsWith("--parent-window=", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
