/*
 * Switches the app between light and dark by replacing a fixed set of brush resources in the
 * application's resource dictionary, then raising ThemeChanged. The stored appearance preference
 * is resolved to a boolean, and anything other than an explicit dark or light follows the Windows
 * app theme setting.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MelbeNor.Persistence;

namespace MelbeNor.Utilities;

internal static class ThemeManager
{
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
    private static Color Argb(byte a, byte r, byte g, byte b) => Color.FromArgb(a, r, g, b);

    /// <summary>
    /// Each Apply builds fresh brushes from one column of this table, so elements see the change
    /// only through dynamic resource references to these keys.
    /// </summary>
    private static readonly (string Key, Color Light, Color Dark)[] Themed =
    {
        ("SurfaceBrush",  Rgb(250, 250, 250), Rgb(35, 36, 42)),
        ("Surface2Brush", Rgb(244, 244, 245), Rgb(44, 45, 52)),
        ("Surface3Brush", Rgb(232, 232, 234), Rgb(61, 62, 71)),
        ("LineBrush",     Rgb(216, 216, 220), Rgb(69, 70, 79)),
        ("LineSoftBrush", Rgb(228, 228, 232), Rgb(52, 53, 61)),
        ("HoverBrush",    Argb(13, 0, 0, 0),  Argb(34, 255, 255, 255)),
        ("InkBrush",      Rgb(27, 27, 27),    Rgb(233, 231, 224)),
        ("InkSoftBrush",  Rgb(107, 107, 120), Rgb(179, 177, 170)),
        ("InkFaintBrush", Rgb(155, 155, 168), Rgb(130, 130, 124)),
        ("AccentBrush",   Rgb(36, 60, 92),    Rgb(84, 196, 252)),
    };

    internal static bool IsDark { get; private set; }
    internal static event Action? ThemeChanged;

    internal static void ApplyFromSettings(ISettingsStore settings)
    {
        string pref = settings.GetString(SettingsKeys.Appearance, "system") ?? "system";
        Apply(Resolve(pref));
    }

    /// <summary>
    /// Case is ignored ("dark", "Dark"); anything else, "system" included, follows Windows.
    /// </summary>
    internal static bool Resolve(string appearance) => appearance.ToLowerInvariant() switch
    {
        "dark" => true,
        "light" => false,
        _ => IsSystemDark()
    };

    internal static void Apply(bool dark)
    {
        // IsDark is set before the null check, so it reflects the request even when no Application
        // exists and no brushes change.
        IsDark = dark;
        var app = Application.Current;
        if (app == null) return;
        // Invoke is synchronous, so Apply can be called from any thread; it returns only after
        // every brush is replaced and the handlers, run on the UI thread, have finished.
        app.Dispatcher.Invoke(() =>
        {
            foreach (var (key, light, darkColor) in Themed)
                app.Resources[key] = new SolidColorBrush(dark ? darkColor : light);

            ThemeChanged?.Invoke();
        });
    }

    internal static bool IsSystemDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var value = key?.GetValue("AppsUseLightTheme");
            // A DWORD of 0 means apps use the dark theme; a missing key or value, another type or
            // a read error all count as light.
            return value is int n && n == 0;
        }
        catch
        {
            return false;
        }
    }
}
