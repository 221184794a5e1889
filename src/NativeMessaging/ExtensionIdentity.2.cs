using System.Linq;
using MelbeNor.Persistence;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// The Chrome extension's allow-list identity: the built-in <see cref="BuiltInId"/>, plus the
/// optional <see cref="ISettingsStore.ChromeExtensionId"/> override for setups that need a
/// different id (e.g. a locally loaded developer build).
/// </summary>
internal static class ExtensionIdentity {
    /// <summary>The id of the published extension.</summary>
    public const string BuiltInId = "YOUR_CHROME_EXTENSION_ID";

    public static string WebStoreUrl => $"https://chromewebstore.google.com/detail/{BuiltInId}";

    /// <summary>Returns the trimmed override id (empty string if unset) — blank means "use the built-in id".</summary>
    public static string OverrideId(ISettingsStore settings)
        => (settings.ChromeExtensionId ?? string.Empty).Trim();

    /// <summary>
    /// The effective allow-list: always led by <paramref name="builtIn"/>, and additionally
    /// carrying a distinct non-empty <paramref name="overrideId"/>.
    /// </summary>
    public static IReadOnlyList<string> EffectiveIds(string builtIn, string? overrideId) {
        var o = (overrideId ?? string.Empty).Trim();
        // Trimming and the equality check keep blanks and duplicates out. For example, an override
        // of " X " where X is the built-in id yields only [X].
        return !string.IsNullOrEmpty(o) && o != builtIn ? [builtIn, o] : [builtIn];
    }

    public static IReadOnlyList<string> EffectiveIds(ISettingsStore settings)
        => EffectiveIds(BuiltInId, OverrideId(settings));

    public static string[] AllowedOrigins(IReadOnlyList<string> ids)
        => ids.Select(id => $"chrome-extension://{id}/").ToArray();

    /// <summary>True if <paramref name="origin"/> is on the effective id list.</summary>
    public static bool IsPaired(ISettingsStore settings, string? origin)
        => !string.IsNullOrEmpty(origin) && EffectiveIds(settings).Contains(origin);
}
