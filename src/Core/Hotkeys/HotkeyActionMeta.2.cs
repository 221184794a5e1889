using MelbeNor.Persistence;

namespace MelbeNor.Core.Hotkeys;

/// <summary>
/// Static metadata for every hotkey action: group label, display label,
/// settings key, default combo, and conflict-check helpers.
/// </summary>
internal static class HotkeyActionMeta
{
    // action → (group, label, settings key, default combo), in display order
    private static readonly Dictionary<HotkeyAction, (string Group, string Label, string Key, string Default)> _map =
        new()
        {
            [HotkeyAction.AllInOne]           = ("General",            "All-In-One",           "sc.All In One",             "Ctrl+Shift+0"),
            [HotkeyAction.ToggleDesktopIcons] = ("General",            "Toggle Desktop Icons", "sc.Toggle Desktop Icons",   ""),
            [HotkeyAction.RestoreLastCapture] = ("General",            "Restore Last Capture", "sc.Restore Last Capture",   ""),
            [HotkeyAction.SelfTimer]          = ("General",            "Self-Timer",           "sc.Self Timer",             ""),
            [HotkeyAction.CaptureFullscreen]  = ("Screenshots",        "Capture Full Screen",  "sc.Capture Fullscreen",     "Ctrl+Shift+6"),
            [HotkeyAction.CaptureRegion]      = ("Screenshots",        "Capture Region",       "sc.Capture Area",           "Ctrl+Shift+7"),
            [HotkeyAction.CapturePreviousArea]= ("Screenshots",        "Capture Previous Area","sc.Capture Previous Area",  "Ctrl+Shift+4"),
            [HotkeyAction.CaptureWindow]      = ("Screenshots",        "Capture Window",       "sc.Capture Window",         "Ctrl+Shift+8"),
            [HotkeyAction.CaptureAreaCopy]    = ("Screenshots",        "Capture Area & Copy",  "sc.Capture Area Copy",      ""),
            [HotkeyAction.CaptureAreaSave]    = ("Screenshots",        "Capture Area & Save",  "sc.Capture Area Save",      ""),
            [HotkeyAction.RecordScreen]       = ("Recording & Tours",  "Record Screen",        "sc.Record Screen",          "Ctrl+Shift+9"),
            [HotkeyAction.RecordRegion]       = ("Recording & Tours",  "Record Region",        "sc.Record Region",          "Ctrl+Shift+5"),
            [HotkeyAction.RecordApp]          = ("Recording & Tours",  "Record Application",   "sc.Record Application",     ""),
            [HotkeyAction.StopRecording]      = ("Recording & Tours",  "Stop Recording",       "sc.Stop Recording",         ""),
            [HotkeyAction.AddScreenshotToSop] = ("SOP Editor",         "Add Screenshot to SOP","sc.Add Screenshot",         "Alt+S"),
        };

    /// <summary>
    /// Indexers throw KeyNotFoundException for any action missing from _map.
    /// </summary>
    public static string Group(HotkeyAction a)          => _map[a].Group;
    public static string Label(HotkeyAction a)          => _map[a].Label;
    public static string SettingsKey(HotkeyAction a)    => _map[a].Key;
    public static string DefaultCombo(HotkeyAction a)   => _map[a].Default;

    /// <summary>Returns the current combo from settings, or the default if unset.</summary>
    public static string CurrentCombo(HotkeyAction a, ISettingsStore settings) =>
        settings.GetString(SettingsKey(a)) ?? DefaultCombo(a);

    /// <summary>Returns all actions belonging to the given group, in display order.</summary>
    public static IEnumerable<HotkeyAction> InGroup(string group) =>
        _map.Where(kv => kv.Value.Group == group).Select(kv => kv.Key);

    /// <summary>All group names in display order.</summary>
    public static IEnumerable<string> Groups => _map.Values.Select(v => v.Group).Distinct();

    /// <summary>
    /// Returns the first action that already uses this combo, or null if none.
    /// Pass <paramref name="excludeKey"/> to ignore a specific action (the one being edited).
    /// </summary>
    public static HotkeyAction? ConflictFor(IEnumerable<HotkeyAction> allActions, string combo, string excludeKey,
        Func<string, string> getSetting)
    {
        // An empty combo means disabled and can never conflict.
        if (string.IsNullOrEmpty(combo)) return null;
        foreach (var a in allActions)
        {
            var key = SettingsKey(a);
            if (key == excludeKey) continue;
            // Comparison ignores case but not spacing or modifier order, so "Shift+Ctrl+7" does
            // not match "Ctrl+Shift+7".
            var current = getSetting(key) ?? DefaultCombo(a);
            if (string.Equals(current, combo, StringComparison.OrdinalIgnoreCase))
                return a;
        }
        return null;
    }
}
