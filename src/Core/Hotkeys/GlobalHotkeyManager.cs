/*
 * Binds system-wide key combinations to a WPF window's handle and runs the matching action
 * delegate on the UI dispatcher when Windows reports the press. Attach must run first, because
 * every registration is skipped until a handle exists. Each RegisterAll pass drops the hotkeys it
 * owns, reads each action's combo from settings or falls back to a built-in default, and records
 * each successful id for the message hook to look up. Editing any "sc." setting, or resuming after
 * recording, repeats the pass.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MelbeNor.Core.Hotkeys;

/// Registers global hotkeys via Win32 RegisterHotKey and routes WM_HOTKEY to
/// the registered handler.
internal sealed class GlobalHotkeyManager : IDisposable
{
    private readonly Persistence.ISettingsStore _settings;
    private readonly ILogger<GlobalHotkeyManager> _logger;
    private HwndSource? _hwndSource;
    /// <summary>
    /// Holds only the ids whose RegisterHotKey call succeeded, and WndProc ignores any other id.
    /// </summary>
    private readonly Dictionary<int, Action> _handlers = new();
    /// <summary>
    /// The next id to hand out; UnregisterAll resets it, so ids restart from this value on every
    /// pass.
    /// </summary>
    private int _nextId = 0x4000;

    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CTRL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    /// <summary>
    /// MOD_NOREPEAT keeps Windows from sending repeated hotkey messages while the combination is
    /// held down.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public Action? AllInOne { get; set; }
    public Action? ToggleDesktopIcons { get; set; }
    public Action? RestoreLastCapture { get; set; }
    public Action? SelfTimer { get; set; }
    public Action? CaptureFullScreen { get; set; }
    public Action? CaptureRegion { get; set; }
    public Action? CapturePreviousArea { get; set; }
    public Action? CaptureWindow { get; set; }
    public Action? CaptureAreaCopy { get; set; }
    public Action? CaptureAreaSave { get; set; }
    public Action? RecordScreen { get; set; }
    public Action? RecordRegion { get; set; }
    public Action? RecordApp { get; set; }
    public Action? StopRecording { get; set; }
    public Action? AddScreenshotToSop { get; set; }

    private bool _suspended;

    public GlobalHotkeyManager(
        Persistence.ISettingsStore settings,
        ILogger<GlobalHotkeyManager> logger)
    {
        _settings = settings;
        _logger = logger;

        // Any key starting with "sc." is a shortcut setting, so the whole set is re-registered,
        // queued on the UI dispatcher rather than run inside the event, and skipped when no
        // Application is running.
        _settings.SettingChanged += key =>
        {
            if (key.StartsWith("sc.", StringComparison.Ordinal))
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(RegisterAll);
        };
    }

    internal void Attach(System.Windows.Window window)
    {
        var helper = new WindowInteropHelper(window);
        // EnsureHandle creates the handle even if the window has not been shown, so hotkeys work
        // before it appears.
        helper.EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(helper.Handle);
        _hwndSource.AddHook(WndProc);
        RegisterAll();
    }

    internal void SuspendForRecording()
    {
        _suspended = true;
        // The flag is set first so that a settings-triggered RegisterAll during recording only
        // unregisters.
        UnregisterAll();
    }

    internal void ResumeAfterRecording()
    {
        _suspended = false;
        RegisterAll();
    }

    internal void RegisterAll()
    {
        UnregisterAll();
        if (_suspended) return;

        // The defaults match HotkeyActionMeta's default combos, where 0x30 is "0" in
        // TryParseCombo's table. A default key of 0 means the action stays unbound unless a
        // setting supplies a combo.
        // An action nothing is set for takes no combo from other programs (Alt+S among them).
        if (AllInOne is not null) RegisterFromSettings("sc.All In One", MOD_CTRL | MOD_SHIFT, 0x30, () => AllInOne?.Invoke());
        // The lambdas read the property at press time, so assigning a handler after registration
        // still works, and a null property makes the press do nothing.
        RegisterFromSettings("sc.Toggle Desktop Icons", 0, 0, () => ToggleDesktopIcons?.Invoke());
        RegisterFromSettings("sc.Restore Last Capture", 0, 0, () => RestoreLastCapture?.Invoke());
        RegisterFromSettings("sc.Self Timer", 0, 0, () => SelfTimer?.Invoke());
        RegisterFromSettings("sc.Capture Fullscreen", MOD_CTRL | MOD_SHIFT, 0x36, () => CaptureFullScreen?.Invoke());
        RegisterFromSettings("sc.Capture Area", MOD_CTRL | MOD_SHIFT, 0x37, () => CaptureRegion?.Invoke());
        RegisterFromSettings("sc.Capture Previous Area", MOD_CTRL | MOD_SHIFT, 0x34, () => CapturePreviousArea?.Invoke());
        RegisterFromSettings("sc.Capture Window", MOD_CTRL | MOD_SHIFT, 0x38, () => CaptureWindow?.Invoke());
        RegisterFromSettings("sc.Capture Area Copy", 0, 0, () => CaptureAreaCopy?.Invoke());
        RegisterFromSettings("sc.Capture Area Save", 0, 0, () => CaptureAreaSave?.Invoke());
        RegisterFromSettings("sc.Record Screen", MOD_CTRL | MOD_SHIFT, 0x39, () => RecordScreen?.Invoke());
        RegisterFromSettings("sc.Record Region", MOD_CTRL | MOD_SHIFT, 0x35, () => RecordRegion?.Invoke());
        RegisterFromSettings("sc.Record Application", 0, 0, () => RecordApp?.Invoke());
        RegisterFromSettings("sc.Stop Recording", 0, 0, () => StopRecording?.Invoke());
        if (AddScreenshotToSop is not null) RegisterFromSettings("sc.Add Screenshot", MOD_ALT, 0x53, () => AddScreenshotToSop?.Invoke());
    }

    private void RegisterFromSettings(string key, uint defaultMod, uint defaultVk, Action handler)
    {
        if (_hwndSource == null) return;

        // A missing setting comes back as null and keeps the default combo.
        var combo = _settings.GetString(key, null);
        // Cleared in Settings (stored ""): the action stays unbound, as the Settings page shows.
        if (combo == "") return;
        uint mod = defaultMod, vk = defaultVk;
        // An unparseable setting falls back to the default combo.
        if (!string.IsNullOrEmpty(combo) && TryParseCombo(combo, out var pm, out var pv))
        { mod = pm; vk = pv; }

        // Defaults of 0 reach this check unchanged, and returning before taking an id leaves the
        // action unbound. A parsed combo never reaches it with vk 0, because TryParseCombo fails
        // in that case.
        if (vk == 0) return;

        // The id is used up even when registration fails, so the ids in one pass can have gaps.
        var id = _nextId++;
        // For example, the setting "Ctrl+Shift+7" registers modifiers 0x0002|0x0004|0x4000 with
        // key 0x37. Registration fails when another program or an earlier action already holds the
        // combination, and the action then stays unbound until the next pass.
        if (RegisterHotKey(_hwndSource.Handle, id, mod | MOD_NOREPEAT, vk))
        {
            _handlers[id] = handler;
            _logger.LogDebug("Registered hotkey {Key} → id {Id}", key, id);
        }
        else
        {
            _logger.LogWarning("Failed to register hotkey {Key} (combo may be in use by another app)", key);
        }
    }

    internal void UnregisterAll()
    {
        if (_hwndSource == null) return;
        foreach (var id in _handlers.Keys)
            UnregisterHotKey(_hwndSource.Handle, id);
        _handlers.Clear();
        _nextId = 0x4000;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        if (msg == WM_HOTKEY)
        {
            // For WM_HOTKEY, wParam carries the id that was passed to RegisterHotKey.
            var id = wParam.ToInt32();
            if (_handlers.TryGetValue(id, out var handler))
            {
                // The action is queued instead of being run inside the message hook. handled is
                // set only for ids this class owns, which leaves other hotkey messages to the
                // window.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(handler);
                handled = true;
            }
        }
        return nint.Zero;
    }

    /// Combo format: "Ctrl+Shift+0", "F9", "Win+S", etc.
    private static bool TryParseCombo(string combo, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        var parts = combo.Split('+');
        if (parts.Length == 0) return false;

        // The last '+'-separated part is the key, and every earlier part is a modifier, trimmed
        // and matched case-insensitively. An unknown modifier word adds nothing: "Ctrl+Shift+0"
        // gives 0x0002|0x0004 with key 0x30, while "Hyper+F9" registers plain F9 (0x78).
        var keyPart = parts[^1].Trim();
        for (var i = 0; i < parts.Length - 1; i++)
        {
            modifiers |= parts[i].Trim().ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => MOD_CTRL,
                "SHIFT" => MOD_SHIFT,
                "ALT" => MOD_ALT,
                "WIN" or "WINDOWS" => MOD_WIN,
                _ => 0u
            };
        }

        // Empty or unknown key text, as in "Ctrl+", maps to 0 and makes the parse fail.
        vk = keyPart.ToUpperInvariant() switch
        {
            "0" => 0x30, "1" => 0x31, "2" => 0x32, "3" => 0x33, "4" => 0x34,
            "5" => 0x35, "6" => 0x36, "7" => 0x37, "8" => 0x38, "9" => 0x39,
            "A" => 0x41, "B" => 0x42, "C" => 0x43, "D" => 0x44, "E" => 0x45,
            "F" => 0x46, "G" => 0x47, "H" => 0x48, "I" => 0x49, "J" => 0x4A,
            "K" => 0x4B, "L" => 0x4C, "M" => 0x4D, "N" => 0x4E, "O" => 0x4F,
            "P" => 0x50, "Q" => 0x51, "R" => 0x52, "S" => 0x53, "T" => 0x54,
            "U" => 0x55, "V" => 0x56, "W" => 0x57, "X" => 0x58, "Y" => 0x59,
            "Z" => 0x5A,
            "F1" => 0x70, "F2" => 0x71, "F3" => 0x72, "F4" => 0x73,
            "F5" => 0x74, "F6" => 0x75, "F7" => 0x76, "F8" => 0x77,
            "F9" => 0x78, "F10" => 0x79, "F11" => 0x7A, "F12" => 0x7B,
            "SPACE" => 0x20, "ENTER" or "RETURN" => 0x0D, "BACKSPACE" => 0x08,
            "DEL" or "DELETE" => 0x2E, "ESC" or "ESCAPE" => 0x1B, "TAB" => 0x09,
            // Any other key by the WPF Key name the shortcut recorder saves (Back, Home, OemPlus, F13…).
            _ => Enum.TryParse<System.Windows.Input.Key>(keyPart, ignoreCase: true, out var key)
                ? (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key) : 0u
        };

        return vk != 0;
    }

    private bool _disposed;
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnregisterAll();
        _hwndSource?.RemoveHook(WndProc);
    }
}
