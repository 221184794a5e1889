/*
 * A horizontal settings control shows one stored keyboard shortcut and lets the user clear it,
 * reset it to its default, or record a new one by pressing keys. Render rebuilds the children from
 * the stored value after every change. StartListening swaps the children for a recording prompt,
 * suspends global hotkeys and attaches a window-level KeyDown handler. That handler writes the
 * captured combo to the settings store, resumes hotkeys and calls Render again. The _listening
 * flag keeps a second recording session from starting while one is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelbeNor.App;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Settings2;

internal sealed class ShortcutRecorder : StackPanel
{
    /// <summary>
    /// Settings key the combo is read from and written to; it is also passed to ConflictFor along
    /// with the combo.
    /// </summary>
    private readonly string _key;
    private readonly string _default;
    /// <summary>
    /// True from StartListening until Esc, a captured combo or an unload ends the session.
    /// </summary>
    private bool _listening;

    public ShortcutRecorder(string settingsKey, string defaultCombo)
    {
        _key = settingsKey;
        _default = defaultCombo;
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Render();
    }

    /// <summary>
    /// Both services are resolved from the running application on every read and are null when
    /// Application.Current is not a CaldafenApp, so each use goes through a null-conditional call.
    /// </summary>
    private ISettingsStore? Store => (Application.Current as CaldafenApp)?.GetRequiredService<ISettingsStore>();
    private GlobalHotkeyManager? HotkeyManager => (Application.Current as CaldafenApp)?.GetRequiredService<GlobalHotkeyManager>();
    /// <summary>
    /// Falls back to the default only when there is no store or the store returns null; a stored
    /// empty string stays empty, so a cleared shortcut shows the Record button instead of the
    /// default.
    /// </summary>
    private string? Current => Store?.GetString(_key) ?? _default;

    private void Render()
    {
        // Every call starts from an empty panel, so the same method serves the first draw and each
        // redraw after clear, reset, record or cancel.
        Children.Clear();
        var cur = Current;

        // A non-empty combo gets a badge, a clear mark, an optional Reset and an optional warning;
        // an empty one gets only the Record button.
        if (!string.IsNullOrEmpty(cur))
        {
            var badge = new Border
            {
                Background = (Brush)Application.Current.Resources["Surface3Brush"],
                BorderBrush = (Brush)Application.Current.Resources["LineBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = cur, FontFamily = AppFonts.Mono, FontSize = 12 },
            };
            badge.MouseLeftButtonDown += (_, _) => StartListening();
            Children.Add(badge);

            var clearBtn = new TextBlock
            {
                Text = " ×",
                FontSize = 14,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["InkFaintBrush"],
                Margin = new Thickness(0, 0, 4, 0),
            };
            // Clearing stores an empty string rather than the default, which keeps Current from
            // falling back to the default.
            clearBtn.MouseLeftButtonDown += (_, _) => { Store?.Set(_key, ""); Render(); };
            Children.Add(clearBtn);

            // Reset appears only when a default exists and differs from the current combo ignoring
            // case, so "ctrl+k" against a default of "Ctrl+K" shows no Reset.
            if (!string.IsNullOrEmpty(_default) && !string.Equals(cur, _default, StringComparison.OrdinalIgnoreCase))
            {
                var resetBtn = new Button
                {
                    Content = "Reset",
                    Padding = new Thickness(7, 2, 7, 2),
                    FontFamily = AppFonts.Brand,
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The style is applied only when the resource is found; otherwise the button keeps
                // its standard look.
                if (Application.Current.TryFindResource("FxButtonStyle") is Style btnStyle)
                    resetBtn.Style = btnStyle;
                resetBtn.Click += (_, _) => { Store?.Set(_key, _default); Render(); };
                Children.Add(resetBtn);
            }

            var conflict = DetectConflict(cur);
            if (conflict is not null)
            {
                var warn = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(254, 243, 199)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(253, 230, 138)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "⚠ Also bound to: " + conflict,
                        FontSize = 11,
                        Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                    },
                };
                Children.Add(warn);
            }
        }
        else
        {
            var btn = new Button
            {
                Content = "Record shortcut",
                Padding = new Thickness(10, 4, 10, 4),
                FontFamily = AppFonts.Brand,
                FontSize = 12,
            };
            if (Application.Current.TryFindResource("FxButtonStyle") is Style btnStyle)
                btn.Style = btnStyle;
            btn.Click += (_, _) => StartListening();
            Children.Add(btn);
        }
    }

    /// <summary>
    /// Returns the label of the action that ConflictFor reports for this combo, or null when the
    /// combo is empty, there is no store, or no clash is found. The lookup passed in resolves a
    /// settings key to a combo.
    /// </summary>
    private string? DetectConflict(string combo)
    {
        if (string.IsNullOrEmpty(combo)) return null;
        var store = Store;
        if (store is null) return null;
        var all = Enum.GetValues<HotkeyAction>();
        var clash = HotkeyActionMeta.ConflictFor(all, combo, _key, k =>
        {
            var v = store.GetString(k);
            // A stored value, including an empty one, wins, so a cleared action is not compared by
            // its default.
            if (v is not null) return v;
            var match = all.FirstOrDefault(a => HotkeyActionMeta.SettingsKey(a) == k);
            // With no stored value, the default combo of the action whose settings key matches is
            // used.
            if (match != default) return HotkeyActionMeta.DefaultCombo(match);
            return null;
        });
        if (clash is null) return null;
        return HotkeyActionMeta.Label(clash.Value);
    }

    private void StartListening()
    {
        if (_listening) return;
        _listening = true;
        // Every way out of the session (Esc, a captured combo, an unload while listening) calls
        // ResumeAfterRecording.
        HotkeyManager?.SuspendForRecording();
        Children.Clear();

        var liveLbl = new TextBlock
        {
            Text = "Hold modifier, then press key… (Esc = cancel)",
            FontFamily = AppFonts.Mono,
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["OrangeBrush"],
        };
        var recording = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(34, 249, 115, 22)),
            BorderBrush = (Brush)Application.Current.Resources["OrangeBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            Child = liveLbl,
        };
        Children.Add(recording);

        // The delegate is kept in a variable so the local function can remove the same instance
        // that was added to the window.
        KeyEventHandler? handler = null;
        void Handler(object s, KeyEventArgs e)
        {
            // Every key is marked handled while recording, so it does not reach other controls.
            e.Handled = true;

            if (e.Key == Key.Escape)
            {
                _listening = false;
                // Esc ends the session without writing anything, so the stored combo is unchanged.
                Window.GetWindow(this)?.RemoveHandler(UIElement.KeyDownEvent, handler);
                HotkeyManager?.ResumeAfterRecording();
                Render();
                return;
            }

            // Alt combinations arrive as Key.System with the real key in SystemKey, and dead and
            // IME keys are unwrapped the same way; Alt+F yields Key.System, and SystemKey gives F.
            var pressedKey = e.Key == Key.System ? e.SystemKey
                           : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey
                           : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
                           : e.Key;

            // A modifier on its own keeps the session open and waits for the main key.
            if (pressedKey is Key.None or
                Key.LeftCtrl or Key.RightCtrl or
                Key.LeftAlt or Key.RightAlt or
                Key.LeftShift or Key.RightShift or
                Key.LWin or Key.RWin or
                Key.System or Key.ImeProcessed or Key.DeadCharProcessed)
            {
                liveLbl.Text = "Hold modifier, then press key…";
                return;
            }

            var mods = Keyboard.Modifiers;
            // The Windows key alone does not count, so Win+K is rejected and the session stays
            // open.
            if ((mods & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == ModifierKeys.None)
            {
                liveLbl.Text = "⚠ Must include Ctrl, Shift, or Alt";
                return;
            }

            // Parts are always ordered Ctrl, Shift, Alt whatever the press order, and the Windows
            // key is never written.
            var parts = new List<string>();
            if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");

            // Digits become bare numbers: D5 gives "5" and NumPad5 also gives "5", so both rows
            // store the same combo. Other keys use the enum name, such as "F5". Shift+Ctrl+D3
            // becomes "Ctrl+Shift+3".
            var keyName = pressedKey switch
            {
                >= Key.D0 and <= Key.D9 => ((int)pressedKey - (int)Key.D0).ToString(),
                >= Key.NumPad0 and <= Key.NumPad9 => ((int)pressedKey - (int)Key.NumPad0).ToString(),
                _ => pressedKey.ToString()
            };
            parts.Add(keyName);

            var combo = string.Join("+", parts);

            // The handler is detached before the combo is stored; Render then shows the new badge
            // and any conflict warning.
            Window.GetWindow(this)?.RemoveHandler(UIElement.KeyDownEvent, handler);
            _listening = false;
            Store?.Set(_key, combo);
            HotkeyManager?.ResumeAfterRecording();
            Render();
        }

        handler = Handler;
        var window = Window.GetWindow(this);
        // With handledEventsToo, keys that a focused control has already handled still reach the
        // recorder.
        window?.AddHandler(UIElement.KeyDownEvent, handler, handledEventsToo: true);

        // If the control unloads mid-recording (it is out of the window by then, so the window is
        // the one kept above), the key handler is detached and the global hotkeys come back.
        RoutedEventHandler? onUnloaded = null;
        onUnloaded = (_, _) =>
        {
            window?.RemoveHandler(UIElement.KeyDownEvent, handler);
            if (_listening) { _listening = false; HotkeyManager?.ResumeAfterRecording(); }
            // The handler removes itself, so it runs at most once per subscription.
            Unloaded -= onUnloaded;
        };
        Unloaded += onUnloaded;
    }
}
