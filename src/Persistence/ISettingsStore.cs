/*
 * Declares the application settings: typed properties for common options, plus key-based getters
 * and setters for everything else, with events for connection and setting changes.
 */
using MelbeNor.Dcr;
using Microsoft.Extensions.Hosting;

namespace MelbeNor.Persistence;

internal interface ISettingsStore
{
    // Convenience properties for common settings.
    string ServerUrl { get; set; }
    string Database { get; set; }
    string? ConnectedUserName { get; set; }
    bool IsConfigured { get; }
    string? ChromeExtensionId { get; set; }
    int ScreenshotIntervalSeconds { get; set; }
    int ActivitySyncIntervalSeconds { get; set; }
    int IdleThresholdSeconds { get; set; }
    int ScreenshotQuality { get; set; }
    bool ScreenshotsEnabled { get; set; }
    bool ActivityTrackingEnabled { get; set; }
    bool LaunchAtStartup { get; set; }

    void Save();
    void Reload();

    event Action? ConnectionChanged;

    /// <summary>Raised when a setting is changed via the specific setter. Parameter is the setting key.</summary>
    event Action<string>? SettingChanged;

    /// <summary>
    /// AIDescriptionService calls GetString with a legacy key name and treats a null result as
    /// nothing stored.
    /// </summary>
    string? GetString(string key, string? defaultValue = null);
    bool GetBool(string key, bool defaultValue = false);
    int GetInt(string key, int defaultValue = 0);
    double GetDouble(string key, double defaultValue = 0.0);

    /// <summary>
    /// Only the string overload accepts null; the legacy-key removal passes null to clear the
    /// entry.
    /// </summary>
    void Set(string key, string? value);
    void Set(string key, bool value);
    void Set(string key, int value);
    void Set(string key, double value);
}
