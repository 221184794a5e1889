using MelbeNor.UI.Settings2;
using MelbeNor.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace MelbeNor.UI.About;

/// <summary>
/// The "About" tab in the main window — reuses the Settings window's About page so there's one
/// source of truth. Refreshes when the theme changes.
/// </summary>
public sealed class AboutView : UserControl
{
    public AboutView()
    {
        // Match the main window's canvas so this tab doesn't fall back to the OS's default WPF
        // control background (white in Light theme) and stop matching the rest of the app.
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // Subscribing on Loaded and removing on Unloaded keeps the static event from holding a
        // removed tab. The content is rebuilt on every load.
        Loaded += (_, _) => { Build(); ThemeManager.ThemeChanged += OnThemeChanged; };
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>
    /// Queued rather than built inline, so the rebuild runs after the theme-change handler returns.
    /// </summary>
    private void OnThemeChanged() => Dispatcher.InvokeAsync(Build);

    private void Build()
    {
        var vm = SettingsView.ResolveVm();
        // Without a view model, any previous content stays in place.
        if (vm is null) return;
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { Padding = new Thickness(28, 8, 28, 28),
            MaxWidth = 720, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = SettingsView.BuildAbout(vm) };
        Content = scroll;
    }
}
