/*
 * Holds one fixed row per hotkey action: its settings-page group and label, the settings key that
 * GlobalHotkeyManager also reads, and the default combo text. Lookups go by action. CurrentCombo
 * and ConflictFor resolve a stored setting against these defaults, where a null setting means the
 * default and a stored empty string means unbound.
 */
using MelbeNor.Persistence;
using System.Collections.Generic;
using System.Linq;

namespace MelbeNor.Core.Hotkeys;

/// Group/label/setting-key metadata for each action, so the hotkeys UI can
/// bind to a fixed row layout.
internal static class HotkeyActionMeta
{
    /// <summary>
    /// The settings keys and default combos repeat the literals in GlobalHotkeyManager.RegisterAll.
    /// Changing one without the other makes the page show a combo that is not the one registered,
    /// and an empty default leaves the action unbound.
    /// </summary>
    private static readonly Dictionary<HotkeyAction, (string Group, string Label, string SettingsKey, string DefaultCombo)> _map = new()
    {
        [HotkeyAction.AllInOne] = ("General", "All-In-One", "sc.All In One", "Ctrl+Shift+0"),
        [HotkeyAction.ToggleDesktopIcons] = ("General", "Toggle Desktop Icons", "sc.Toggle Desktop Icons", ""),
        [HotkeyAction.RestoreLastCapture] = ("General", "Restore Last Capture", "sc.Restore Last Capture", ""),
        [HotkeyAction.SelfTimer] = ("General", "Self-Timer", "sc.Self Timer", ""),
        [HotkeyAction.CaptureFullscreen] = ("Screenshots", "Capture Full Screen", "sc.Capture Fullscreen", "Ctrl+Shift+6"),
        [HotkeyAction.CaptureRegion] = ("Screenshots", "Capture Region", "sc.Capture Area", "Ctrl+Shift+7"),
        [HotkeyAction.CapturePreviousArea] = ("Screenshots", "Capture Previous Area", "sc.Capture Previous Area", "Ctrl+Shift+4"),
        [HotkeyAction.CaptureWindow] = ("Screenshots", "Capture Window", "sc.Capture Window", "Ctrl+Shift+8"),
        [HotkeyAction.CaptureAreaCopy] = ("Screenshots", "Capture Area & Copy", "sc.Capture Area Copy", ""),
        [HotkeyAction.CaptureAreaSave] = ("Screenshots", "Capture Area & Save", "sc.Capture Area Save", ""),
        [HotkeyAction.RecordScreen] = ("Recording & Tours", "Record Screen", "sc.Record Screen", "Ctrl+Shift+9"),
        [HotkeyAction.RecordRegion] = ("Recording & Tours", "Record Region", "sc.Record Region", "Ctrl+Shift+5"),
        [HotkeyAction.RecordApp] = ("Recording & Tours", "Record Application", "sc.Record Application", ""),
        [HotkeyAction.StopRecording] = ("Recording & Tours", "Stop Recording", "sc.Stop Recording", ""),
        [HotkeyAction.AddScreenshotToSop] = ("SOP Editor", "Add Screenshot to SOP", "sc.Add Screenshot", "Alt+S"),
    };

    /// <summary>
    /// Each lookup throws KeyNotFoundException for an action that has no row in the map.
    /// </summary>
    public static string Group(HotkeyAction a) => _map[a].Group;
    public static string Label(HotkeyAction a) => _map[a].Label;
    public static string SettingsKey(HotkeyAction a) => _map[a].SettingsKey;
    public static string DefaultCombo(HotkeyAction a) => _map[a].DefaultCombo;
    /// <summary>
    /// Returns the stored text as it is: "" for a cleared shortcut, or an unparseable string, which
    /// the manager would replace with the default.
    /// </summary>
    public static string CurrentCombo(HotkeyAction a, ISettingsStore settings)
        => settings.GetString(SettingsKey(a), null) ?? DefaultCombo(a);

    public static IEnumerable<HotkeyAction> InGroup(string group)
        => _map.Where(kv => kv.Value.Group == group).Select(kv => kv.Key);

    public static IEnumerable<string> Groups
        => _map.Values.Select(v => v.Group).Distinct();

    /// The action other than <paramref name="excludeKey"/> already bound to
    /// <paramref name="combo"/>, or null if none (an empty combo never
    /// conflicts—several actions are deliberately left unbound).
    public static HotkeyAction? ConflictFor(
        IEnumerable<HotkeyAction> allActions, string combo, string excludeKey,
        System.Func<string, string?> getSetting)
    {
        // Compares whole combo strings ignoring only case, so "ctrl+shift+6" matches
        // "Ctrl+Shift+6" but "Shift+Ctrl+6" does not. excludeKey skips the action being edited,
        // and a cleared action's "" never equals a non-empty combo.
        if (string.IsNullOrEmpty(combo)) return null;
        foreach (var action in allActions)
        {
            var key = SettingsKey(action);
            if (key == excludeKey) continue;
            var bound = getSetting(key) ?? DefaultCombo(action);
            if (string.Equals(bound, combo, System.StringComparison.OrdinalIgnoreCase))
                return action;
        }
        return null;
    }
}
