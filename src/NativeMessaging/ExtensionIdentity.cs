using System.Linq;
using MelbeNor.Persistence;

namespace MelbeNor.NativeMessaging;

/// <summary>
/// The extension ID(s) this machine pairs with.
///
/// The built-in ID is the UNPACKED debug-build ID — correct only when
/// someone loads the extension folder unpacked in Developer Mode. A
/// releasable extension (CRX/Web-Store ID, Dev-Mode off, many customer
/// machines) has a different, stable ID, so the operator sets it in
/// Settings → Extension ID and both manifests allow the union.
/// </summary>
internal static class ExtensionIdentity
{
    public const string BuiltInId = "EXTENSION_ID_PLACEHOLDER";

    /// <summary>
    /// Built from the built-in ID only; the override is not used here.
    /// </summary>
    public static string WebStoreUrl =>
        $"https://chromewebstore.google.com/detail/{BuiltInId}";

    /// <summary>
    /// A null setting reads as empty; trimming lets a pasted id with surrounding spaces still
    /// match.
    /// </summary>
    public static string OverrideId(ISettingsStore settings) =>
        (settings.ChromeExtensionId ?? string.Empty).Trim();

    /// <summary>Built-in first, then a non-empty override that differs
    /// from it (dedupe + stable order for the manifest union).</summary>
    public static IReadOnlyList<string> EffectiveIds(string builtIn, string? overrideId)
    {
        string o = (overrideId ?? string.Empty).Trim();
        // Ordinal, case-sensitive comparison. Override " abc " gives [built-in, "abc"]; an
        // override equal to the built-in gives a single entry.
        return string.IsNullOrEmpty(o) || o == builtIn ? [builtIn] : [builtIn, o];
    }

    public static IReadOnlyList<string> EffectiveIds(ISettingsStore settings) =>
        EffectiveIds(BuiltInId, OverrideId(settings));

    /// <summary>Full allow-list origins for a union manifest.</summary>
    public static string[] AllowedOrigins(IReadOnlyList<string> ids) =>
        ids.Select(id => $"chrome-extension://{id}/").ToArray();

    /// <summary>True when the origin belongs to the extension this
    /// machine pairs with — the built-in ID or the override.</summary>
    public static bool IsPaired(ISettingsStore settings, string? origin) =>
        !string.IsNullOrEmpty(origin) && EffectiveIds(settings).Contains(origin);
}
