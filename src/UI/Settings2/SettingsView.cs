using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using MelbeNor.App;
using MelbeNor.Core.Auth;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Persistence;
using MelbeNor.Utilities;

namespace MelbeNor.UI.Settings2;

/// <summary>
/// The "settings" section of the main window: general options, shortcuts, privacy and
/// permissions, the account, and the About page (which the About tab shows on its own too).
/// Built in code and rebuilt on every load and theme change, so it always shows what is stored.
/// </summary>
public sealed class SettingsView : UserControl
{
    public SettingsView()
    {
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        // The shortcut badges take their brushes once, so a theme change rebuilds the page.
        Loaded += (_, _) => { Build(); ThemeManager.ThemeChanged += OnThemeChanged; };
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>The app's version without build metadata, e.g. "1.4.2".</summary>
    public static string GetVersion() =>
        (typeof(SettingsView).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? "0").Split('+')[0];

    /// <summary>The page's view model from the app's services; null outside the running app.</summary>
    internal static SettingsViewModel? ResolveVm() => Application.Current is CaldafenApp app
        ? new SettingsViewModel(app.GetRequiredService<ISettingsStore>(), app.GetRequiredService<AuthSession>(),
            app.GetService<AutoUpdater>())
        : null;

    /// <summary>The About page: version, update channel and check, and the documents.</summary>
    internal static UIElement BuildAbout(SettingsViewModel vm)
    {
        var page = new StackPanel();
        page.Children.Add(Heading("Caldafen Desktop"));
        page.Children.Add(Hint($"Version {GetVersion()}"));

        if (vm.Updater is { } updater)
        {
            var status = Hint("");
            var state = updater.ChannelState;
            var channel = new ComboBox { Width = 160, IsEnabled = state.PreviewAllowed, Items = { "Stable", "Preview" } };
            channel.SelectedIndex = state.Channel == UpdateChannel.Preview ? 1 : 0;
            if (TryStyle("FxComboBoxStyle") is { } comboStyle) channel.Style = comboStyle;
            channel.SelectionChanged += async (_, _) =>
            {
                var wanted = channel.SelectedIndex == 1 ? UpdateChannel.Preview : UpdateChannel.Stable;
                var now = await updater.SetChannelAsync(wanted);
                status.Text = now.Channel == wanted
                    ? $"Following the {UpdateChannels.Label(now.Channel)} channel."
                    : "Your workspace doesn't offer Preview builds.";
            };
            page.Children.Add(Row("Update channel", channel,
                state.PreviewAllowed ? null : "Preview builds are offered when your workspace allows them."));

            var check = StyledButton("Check for updates");
            check.Click += async (_, _) =>
            {
                check.IsEnabled = false;
                status.Text = "Checking for updates…";
                var result = await updater.CheckNowAsync();
                status.Text = result.Status switch
                {
                    AutoUpdater.UpdateCheckStatus.UpdateAvailable => $"Version {result.Version} is available: install it from the banner at the top.",
                    AutoUpdater.UpdateCheckStatus.UpToDate => "You are on the latest version.",
                    AutoUpdater.UpdateCheckStatus.NotSupported => "This install can't update itself; download the latest version from Caldafen.",
                    _ => "Couldn't check for updates. Check your connection and try again.",
                };
                check.IsEnabled = true;
            };
            page.Children.Add(Row("", check, null));
            page.Children.Add(status);
        }

        page.Children.Add(Subheading("Documents"));
        foreach (var (text, path) in new[]
                 {
                     ("Caldafen Desktop documentation", DocsLinks.Desktop),
                     ("Privacy Policy", DocsLinks.PrivacyPolicy),
                     ("Terms & Conditions", DocsLinks.TermsAndConditions),
                 })
        {
            var link = new Hyperlink(new Run(text));
            link.Click += async (_, _) => await DocsLinks.OpenAsync(path);
            page.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 4, 0, 0) });
        }
        return page;
    }

    private void OnThemeChanged() => Dispatcher.InvokeAsync(Build);

    private void Build()
    {
        var vm = ResolveVm();
        if (vm is null) return;
        var page = new StackPanel();

        page.Children.Add(Heading("General"));
        page.Children.Add(Row("Appearance", Choice(vm, nameof(vm.Appearance), ("System", "system"), ("Light", "light"), ("Dark", "dark")), null));
        page.Children.Add(Toggle(vm, nameof(vm.LaunchAtLogin), "Start Caldafen Desktop when I sign in to Windows"));
        page.Children.Add(Toggle(vm, nameof(vm.MenuBarIcon), "Show the icon in the notification area"));
        page.Children.Add(Toggle(vm, nameof(vm.QuickAccessToolbarShown), "Show the Quick Access Toolbar"));
        page.Children.Add(Toggle(vm, nameof(vm.CaptureOcr), "Use the text recognised in a screenshot as its description"));
        page.Children.Add(Toggle(vm, nameof(vm.AiDescriptions), "Let the server describe a screenshot that has no text"));

        page.Children.Add(Heading("Shortcuts"));
        page.Children.Add(Hint("Click a shortcut to record a new one; × clears it."));
        foreach (var group in HotkeyActionMeta.Groups)
        {
            page.Children.Add(Subheading(group));
            foreach (var action in HotkeyActionMeta.InGroup(group))
                page.Children.Add(Row(HotkeyActionMeta.Label(action),
                    new ShortcutRecorder(HotkeyActionMeta.SettingsKey(action), HotkeyActionMeta.DefaultCombo(action)), null));
        }

        page.Children.Add(Heading("Privacy"));
        page.Children.Add(Toggle(vm, nameof(vm.CrashReports), "Send crash reports (names and paths of this computer are removed)"));
        page.Children.Add(Toggle(vm, nameof(vm.SopHidePersonalData), "Hide personal data in SOP screenshots and check them before they are uploaded or exported"));
        page.Children.Add(Permission("Camera", WindowsPermissions.Camera));
        page.Children.Add(Permission("Microphone", WindowsPermissions.Microphone));

        page.Children.Add(Heading("Account"));
        var who = vm.Settings.ConnectedUserName is { Length: > 0 } name ? $"{name} on {vm.Settings.ServerUrl}" : vm.Settings.ServerUrl;
        var signOut = StyledButton("Sign out");
        var signOutHint = Hint("");
        signOut.Click += (_, _) =>
        {
            // Logout refuses while the timer runs; a successful one switches the window to the
            // logged-out view.
            if (!vm.Auth.Logout() && !vm.Auth.CanLogOut) signOutHint.Text = "Stop the timer before signing out.";
        };
        page.Children.Add(Row($"Signed in as {who}", signOut, null));
        page.Children.Add(signOutHint);

        page.Children.Add(Heading("About"));
        page.Children.Add(BuildAbout(vm));

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(28, 8, 28, 28), MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left, Child = page,
            },
        };
    }

    // Allowed or blocked in Windows' privacy settings, with the way there.
    private static UIElement Permission(string label, string capability)
    {
        var open = StyledButton("Open Windows settings");
        open.Click += (_, _) => WindowsPermissions.OpenPrivacySettings(capability);
        var state = WindowsPermissions.IsAllowed(capability) ? "allowed" : "blocked in Windows settings";
        return Row($"{label}: {state}", open, null);
    }

    private static CheckBox Toggle(SettingsViewModel vm, string property, string text)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(0, 6, 0, 6) };
        box.SetResourceReference(ForegroundProperty, "InkBrush");
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Source = vm, Mode = BindingMode.TwoWay });
        return box;
    }

    // A drop-down whose items show one text and store another.
    private static ComboBox Choice(SettingsViewModel vm, string property, params (string Text, string Value)[] options)
    {
        var combo = new ComboBox { Width = 160, SelectedValuePath = nameof(ComboBoxItem.Tag) };
        if (TryStyle("FxComboBoxStyle") is { } style) combo.Style = style;
        foreach (var (text, value) in options) combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        combo.SetBinding(Selector.SelectedValueProperty, new Binding(property) { Source = vm, Mode = BindingMode.TwoWay });
        return combo;
    }

    private static UIElement Row(string label, UIElement control, string? hint)
    {
        var text = new TextBlock { Text = label, Width = 320, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 5), Children = { text, control } };
        return hint is null ? row : new StackPanel { Children = { row, Hint(hint) } };
    }

    private static TextBlock Heading(string text) => Text(text, 20, new Thickness(0, 22, 0, 6), "InkBrush", FontWeights.SemiBold);

    private static TextBlock Subheading(string text) => Text(text, 14, new Thickness(0, 12, 0, 2), "InkBrush", FontWeights.SemiBold);

    private static TextBlock Hint(string text) => Text(text, 12, new Thickness(0, 2, 0, 4), "InkSoftBrush", FontWeights.Normal);

    private static TextBlock Text(string text, double size, Thickness margin, string brush, FontWeight weight)
    {
        var block = new TextBlock { Text = text, FontSize = size, Margin = margin, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    private static Button StyledButton(string text) =>
        new() { Content = text, Style = TryStyle("FxButtonStyle"), HorizontalAlignment = HorizontalAlignment.Left };

    private static Style? TryStyle(string key) => Application.Current?.TryFindResource(key) as Style;
}
