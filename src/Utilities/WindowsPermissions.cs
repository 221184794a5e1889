using System;
using Microsoft.Win32;

namespace MelbeNor.Utilities;

/// <summary>
/// Windows 11 Settings "Allow apps to access" state per privacy controller, from
/// the CapabilityAccessManager consent store. No user value means Windows' default,
/// which is allowed.
/// </summary>
internal static class WindowsPermissions
{
    /// <summary>
    /// These are ConsentStore subkey names.
    /// </summary>
    internal const string Camera = "webcam";
    internal const string Microphone = "microphone";

    /// <summary>Windows checks HKCU first, then HKLM.</summary>
    internal static bool IsAllowed(string capability)
    {
        try
        {
            // A value in HKCU wins even when HKLM says otherwise.
            string? value = ReadConsent(Registry.CurrentUser, capability)
                            ?? ReadConsent(Registry.LocalMachine, capability);
            // Any stored value other than "Allow" (case-insensitive), such as "Deny", counts as
            // blocked.
            return value == null || value.Equals("Allow", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A read failure reports allowed, so capture is not blocked on a registry error.
            return true;
        }
    }

    internal static void OpenPrivacySettings(string capability)
    {
        // Any capability other than Camera opens the microphone page.
        string privacy = capability == Camera ? "privacy-webcam" : "privacy-microphone";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"ms-settings:{privacy}")
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private static string? ReadConsent(RegistryKey root, string capability)
    {
        using var key = root.OpenSubKey(
            $@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\{capability}");
        // A non-string value is treated as absent.
        return key?.GetValue("Value") as string;
    }
}
