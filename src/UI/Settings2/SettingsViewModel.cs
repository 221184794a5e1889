using MelbeNor.Core.Auth;
using MelbeNor.Persistence;
using MelbeNor.UI.Tray;
using MelbeNor.Utilities;

namespace MelbeNor.UI.Settings2;

/// <summary>
/// The settings the Settings section changes. Each property reads the stored value and writes it
/// back together with the service that applies it.
/// </summary>
internal sealed class SettingsViewModel
{
    internal SettingsViewModel(ISettingsStore settings, AuthSession auth, AutoUpdater? updater)
    {
        Settings = settings;
        Auth = auth;
        Updater = updater;
    }

    public ISettingsStore Settings { get; }
    public AuthSession Auth { get; }
    /// <summary>Null where the app runs without the updater.</summary>
    public AutoUpdater? Updater { get; }

    /// <summary>"system", "light" or "dark"; ThemeManager reads the same key.</summary>
    public string Appearance
    {
        get => (Settings.GetString(SettingsKeys.Appearance, "system") ?? "system").ToLowerInvariant();
        set
        {
            Settings.Set(SettingsKeys.Appearance, value);
            ThemeManager.ApplyFromSettings(Settings);
        }
    }

    /// <summary>The tray icon; the tray hides or shows it when this changes.</summary>
    public bool MenuBarIcon
    {
        get => Settings.GetBool(SettingsKeys.MenuBarIcon, true);
        set => Settings.Set(SettingsKeys.MenuBarIcon, value);
    }

    public bool QuickAccessToolbarShown
    {
        get => Settings.GetBool(QuickAccessToolbar.VisibleKey, true);
        set => Settings.Set(QuickAccessToolbar.VisibleKey, value);
    }

    /// <summary>Read from Windows itself, since the user can change it there too.</summary>
    public bool LaunchAtLogin
    {
        get => StartupRegistration.IsEnabled();
        set
        {
            StartupRegistration.Apply(value);
            Settings.LaunchAtStartup = value;
        }
    }

    /// <summary>A capture's recognised text becomes its description.</summary>
    public bool CaptureOcr
    {
        get => Settings.GetBool(SettingsKeys.CaptureOcrEnabled);
        set => Settings.Set(SettingsKeys.CaptureOcrEnabled, value);
    }

    /// <summary>The server drafts a caption for a capture whose text gave none.</summary>
    public bool AiDescriptions
    {
        get => Settings.AiDescriptionsEnabled();
        set => Settings.Set(SettingsKeys.AiDescriptionsEnabled, value);
    }

    /// <summary>Personal data is covered in SOP screenshots and checked before they leave the PC.</summary>
    public bool SopHidePersonalData
    {
        get => Settings.SopPersonalDataCheckActive();
        set => Settings.Set(SettingsKeys.SopHidePersonalData, value);
    }

    public bool CrashReports
    {
        get => Settings.GetBool(SettingsKeys.CrashReportsEnabled);
        set
        {
            Settings.Set(SettingsKeys.CrashReportsEnabled, value);
            CrashReporting.SetAllowed(value);
        }
    }
}
