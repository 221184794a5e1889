/*
 * Registers system-wide hotkeys against one window handle and routes WM_HOTKEY messages to the
 * public action properties. Attach hooks the window procedure and calls RegisterAll. RegisterAll
 * clears every current registration, then for each settings key uses the stored combo, or a
 * built-in default when that is empty or unparseable, under a fresh id counted up from 0x4000. The
 * _handlers map of id to handler is the state shared by registration, unregistration and WndProc.
 * SuspendForRecording clears everything and keeps RegisterAll from registering until
 * ResumeAfterRecording, and any setting change whose key starts with "sc." re-runs RegisterAll on
 * the UI dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.Logging;
using MelbeNor.Persistence;

namespace MelbeNor.Core.Hotkeys;

/// <summary>
/// Registers global hotkeys via Win32 RegisterHotKey, reading combos from ISettingsStore.
/// Requires a WPF window handle to receive WM_HOTKEY; hooks the given window on Attach().
/// Suspends registration during recording; resumes on recording end.
/// </summary>
internal sealed class GlobalHotkeyManager : IDisposable
{
    private readonly ISettingsStore _settings;
    private readonly ILogger<GlobalHotkeyManager> _logger;
    /// <summary>
    /// Stays null until Attach. While it is null, RegisterFromSettings and UnregisterAll return
    /// without doing anything.
    /// </summary>
    private HwndSource? _hwndSource;

    // Win32 constants
    private const uint MOD_ALT      = 0x0001;
    private const uint MOD_CTRL     = 0x0002;
    private const uint MOD_SHIFT    = 0x0004;
    private const uint MOD_WIN      = 0x0008;
    /// <summary>
    /// Added to every registration in RegisterFromSettings, so holding a combo down does not fire
    /// it repeatedly.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Each registered handler is a lambda that reads its property when it fires, so assigning or
    /// replacing these after registration still takes effect; a null property makes the hotkey do
    /// nothing.
    /// </summary>
    public Action? AllInOne              { get; set; }
    public Action? ToggleDesktopIcons    { get; set; }
    public Action? RestoreLastCapture    { get; set; }
    public Action? SelfTimer             { get; set; }
    public Action? CaptureFullScreen     { get; set; }
    public Action? CaptureRegion         { get; set; }
    public Action? CapturePreviousArea   { get; set; }
    public Action? CaptureWindow         { get; set; }
    public Action? CaptureAreaCopy       { get; set; }
    public Action? CaptureAreaSave       { get; set; }
    public Action? RecordScreen          { get; set; }
    public Action? RecordRegion          { get; set; }
    public Action? RecordApp             { get; set; }
    public Action? StopRecording         { get; set; }
    public Action? AddScreenshotToSop    { get; set; }

    /// <summary>
    /// Holds only ids that Windows accepted. These are the ids UnregisterAll releases and the only
    /// ones WndProc dispatches.
    /// </summary>
    private readonly Dictionary<int, Action> _handlers = new();
    /// <summary>
    /// Reset to 0x4000 by UnregisterAll, so each RegisterAll pass hands out the same id sequence
    /// again.
    /// </summary>
    private int _nextId = 0x4000;
    private bool _suspended = false;
    private bool _disposed = false;

    public GlobalHotkeyManager(ISettingsStore settings, ILogger<GlobalHotkeyManager> logger)
    {
        _settings = settings;
        _logger = logger;

        // The re-registration is queued on the UI dispatcher rather than run on the thread raising
        // the event; if there is no current Application, nothing is queued.
        _settings.SettingChanged += key =>
        {
            if (key.StartsWith("sc.", StringComparison.Ordinal))
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(RegisterAll);
        };
    }

    /// <summary>Call once the main window handle exists. Registers all stored hotkeys.</summary>
    internal void Attach(System.Windows.Window window)
    {
        var helper = new WindowInteropHelper(window);
        // Creates the native handle even if the window has not been shown yet, so hotkeys can be
        // registered before it appears.
        helper.EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(helper.Handle);
        _hwndSource.AddHook(WndProc);
        RegisterAll();
    }

    internal void SuspendForRecording()
    {
        _suspended = true;
        UnregisterAll();
    }

    internal void ResumeAfterRecording()
    {
        _suspended = false;
        RegisterAll();
    }

    internal void RegisterAll()
    {
        // Clearing first keeps repeated calls from stacking registrations. While suspended, the
        // method returns right after clearing, leaving no hotkeys active.
        UnregisterAll();
        if (_suspended) return;

        // The default modifier and key apply only when the stored combo is empty or fails to
        // parse. Entries with a default key of 0 stay unregistered unless the user stores a combo.
        RegisterFromSettings("sc.All In One",               MOD_CTRL | MOD_SHIFT, 0x30 /* 0 */, () => AllInOne?.Invoke());
        RegisterFromSettings("sc.Toggle Desktop Icons",     0, 0, () => ToggleDesktopIcons?.Invoke());
        RegisterFromSettings("sc.Restore Last Capture",     0, 0, () => RestoreLastCapture?.Invoke());
        RegisterFromSettings("sc.Self Timer",               0, 0, () => SelfTimer?.Invoke());
        RegisterFromSettings("sc.Capture Fullscreen",       MOD_CTRL | MOD_SHIFT, 0x36 /* 6 */, () => CaptureFullScreen?.Invoke());
        RegisterFromSettings("sc.Capture Area",             MOD_CTRL | MOD_SHIFT, 0x37 /* 7 */, () => CaptureRegion?.Invoke());
        RegisterFromSettings("sc.Capture Previous Area",    MOD_CTRL | MOD_SHIFT, 0x34 /* 4 */, () => CapturePreviousArea?.Invoke());
        RegisterFromSettings("sc.Capture Window",           MOD_CTRL | MOD_SHIFT, 0x38 /* 8 */, () => CaptureWindow?.Invoke());
        RegisterFromSettings("sc.Capture Area Copy",        0, 0, () => CaptureAreaCopy?.Invoke());
        RegisterFromSettings("sc.Capture Area Save",        0, 0, () => CaptureAreaSave?.Invoke());
        RegisterFromSettings("sc.Record Screen",            MOD_CTRL | MOD_SHIFT, 0x39 /* 9 */, () => RecordScreen?.Invoke());
        RegisterFromSettings("sc.Record Region",            MOD_CTRL | MOD_SHIFT, 0x35 /* 5 */, () => RecordRegion?.Invoke());
        RegisterFromSettings("sc.Record Application",       0, 0, () => RecordApp?.Invoke());
        RegisterFromSettings("sc.Stop Recording",           0, 0, () => StopRecording?.Invoke());
        RegisterFromSettings("sc.Add Screenshot",           MOD_ALT, 0x53 /* S */, () => AddScreenshotToSop?.Invoke());
    }

    private void RegisterFromSettings(string key, uint defaultMod, uint defaultVk, Action handler)
    {
        // Calls made before Attach register nothing; Attach runs RegisterAll again once the handle
        // exists.
        if (_hwndSource == null) return;

        var combo = _settings.GetString(key);
        uint mod = defaultMod;
        uint vk  = defaultVk;

        // A stored "Alt+F5" replaces the defaults with MOD_ALT and 0x74. A stored
        // "Ctrl+PrintScreen" fails to parse, so the defaults stay in force.
        if (!string.IsNullOrEmpty(combo) && TryParseCombo(combo, out var parsedMod, out var parsedVk))
        {
            mod = parsedMod;
            vk  = parsedVk;
        }

        if (vk == 0) return; // disabled hotkey

        // The id is taken before the call, so a failed registration leaves a gap in the sequence
        // but adds no entry to _handlers.
        int id = _nextId++;
        var reg = RegisterHotKey(_hwndSource.Handle, id, mod | MOD_NOREPEAT, vk);
        if (reg)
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

    /// <summary>
    /// Always returns zero. It marks the message handled only for ids in _handlers, so other
    /// WM_HOTKEY ids stay unhandled.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        if (msg == WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (_handlers.TryGetValue(id, out var handler))
            {
                // Queues the action on the dispatcher rather than running it inside the window
                // procedure.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(handler);
                handled = true;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Parses a combo string such as "Ctrl+Shift+0" into Win32 modifier flags and a virtual key code.
    /// Format: modifiers separated by "+" followed by a key name.
    /// </summary>
    private static bool TryParseCombo(string combo, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;

        // "Ctrl+Shift+0" splits into Ctrl, Shift and 0, giving modifiers 0x0006 and key 0x30. A
        // combo without '+', such as "F9", yields no modifiers and key 0x78.
        var parts = combo.Split('+');
        if (parts.Length == 0) return false;

        var keyPart = parts[^1].Trim();
        foreach (var part in parts[..^1])
        {
            // Names are trimmed and compared case-insensitively. An unrecognised modifier name
            // contributes 0 and is ignored rather than failing the parse.
            modifiers |= part.Trim().ToUpperInvariant() switch
            {
                "CTRL" or "CONTROL" => MOD_CTRL,
                "SHIFT"             => MOD_SHIFT,
                "ALT"               => MOD_ALT,
                "WIN" or "WINDOWS"  => MOD_WIN,
                _ => 0
            };
        }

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
            _ => 0
        };

        // Success depends only on the key name being recognised; the modifiers may still be zero.
        return vk != 0;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls no-ops after the first.
        if (_disposed) return;
        _disposed = true;
        UnregisterAll();
        // Removing the hook drops the WndProc added in Attach; the window keeps its own source.
        _hwndSource?.RemoveHook(WndProc);
    }
}
