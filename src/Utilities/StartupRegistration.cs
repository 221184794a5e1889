/*
 * Turns auto-start at login on or off and reports its state. It uses a WinRT startup task when the
 * process has package identity, and a per-user Run registry value otherwise. Every path swallows
 * failures, so applying silently does nothing and querying reports false.
 */
using System;
using System.Diagnostics;

namespace MelbeNor.Utilities;

/// <summary>
/// Manages Windows auto-start on login.
/// - Packaged (MSIX): uses StartupTask WinRT API (required)
/// - Installer: uses HKCU\Software\Microsoft\Windows\CurrentVersion\Run
/// </summary>
internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "MelbeNor";
    private const string StartupTaskId = "MelbeNorStartup";

    /// <summary>
    /// Picks the mechanism by package identity and blocks until the packaged request has finished.
    /// The packaged calls run on the pool, as the caller is the UI thread the awaits would return to.
    /// </summary>
    internal static void Apply(bool enable)
    {
        if (IsPackaged())
        {
            Task.Run(() => ApplyPackagedAsync(enable)).GetAwaiter().GetResult();
        }
        else
        {
            ApplyRegistry(enable);
        }
    }

    internal static bool IsEnabled()
    {
        if (IsPackaged())
        {
            return Task.Run(IsEnabledPackagedAsync).GetAwaiter().GetResult();
        }
        return IsEnabledRegistry();
    }

    private static async System.Threading.Tasks.Task ApplyPackagedAsync(bool enable)
    {
        try
        {
            var task = await Windows.ApplicationModel.StartupTask.GetAsync(StartupTaskId);
            if (enable)
            {
                await task.RequestEnableAsync();
            }
            else
            {
                task.Disable();
            }
        }
        catch { }
    }

    private static async System.Threading.Tasks.Task<bool> IsEnabledPackagedAsync()
    {
        try
        {
            var task = await Windows.ApplicationModel.StartupTask.GetAsync(StartupTaskId);
            // A policy-enabled task counts as on; any other state reads as off.
            return task.State == Windows.ApplicationModel.StartupTaskState.Enabled || task.State == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
        }
        catch { return false; }
    }

    private static void ApplyRegistry(bool enable)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key is not created, so enabling then has no effect.
            if (key == null) return;

            if (enable)
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                // The path is quoted so that a location containing spaces is read as one command;
                // when the module path is unknown, nothing is written.
                if (exePath != null)
                    key.SetValue(AppName, $"\"{exePath}\"");
            }
            else
            {
                // Disabling when no value exists is a no-op rather than an error.
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }
        catch { }
    }

    private static bool IsEnabledRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Any value under the name counts as enabled, even one that points at a different
            // executable.
            return key?.GetValue(AppName) != null;
        }
        catch { return false; }
    }

    private static bool IsPackaged()
    {
        try
        {
            // Without package identity this property throws, and the catch reads that as an
            // unpackaged install.
            return Windows.ApplicationModel.Package.Current != null;
        }
        catch
        {
            return false;
        }
    }
}
