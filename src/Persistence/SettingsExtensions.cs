using System.Globalization;
using MelbeNor.Core.Privacy;

namespace MelbeNor.Persistence;

/// <summary>Typed reads of the settings that several features share, each on its SettingsKeys key.</summary>
internal static class SettingsExtensions
{
    internal static bool AiDescriptionsEnabled(this ISettingsStore settings) =>
        settings.GetBool(SettingsKeys.AiDescriptionsEnabled);

    internal static int? DrawingsLastProjectId(this ISettingsStore settings) =>
        int.TryParse(settings.GetString(SettingsKeys.DrawingsLastProjectId), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;

    internal static int DrawingsStorageCapMb(this ISettingsStore settings) =>
        settings.GetInt(SettingsKeys.DrawingsStorageCapMb, 1000);

    internal static bool SopPersonalDataCheckActive(this ISettingsStore settings) =>
        settings.GetBool(SettingsKeys.SopHidePersonalData);

    /// <summary>Null when unset, which means the languages of the user's profile.</summary>
    internal static string? CaptureOcrLanguage(this ISettingsStore settings) =>
        settings.GetString(SettingsKeys.CaptureOcrLanguage) is { Length: > 0 } lang ? lang : null;

    internal static int SopPersonalDataMinDigits(this ISettingsStore settings) =>
        settings.GetInt(SettingsKeys.SopPersonalDataMinDigits, PersonalDataDetector.DefaultMinAccountDigits);
}
