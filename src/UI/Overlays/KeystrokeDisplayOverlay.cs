using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelbeNor.UI.Overlays;

/// <summary>
/// Shows the shortcuts pressed while it is up ("Ctrl + Shift + S", "Enter", "F5") at the bottom
/// of the primary screen, for viewers of a recording. Plain typing is not shown, so a password
/// typed during a recording does not appear in it. It follows a low-level keyboard hook and never
/// takes a key or a click.
/// </summary>
internal sealed class KeystrokeDisplayOverlay : HookOverlayWindow
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;

    private static readonly Dictionary<Key, string> Names = new()
    {
        [Key.Return] = "Enter", [Key.Back] = "Backspace", [Key.Escape] = "Esc", [Key.Prior] = "Page Up",
        [Key.Next] = "Page Down", [Key.Left] = "←", [Key.Up] = "↑", [Key.Right] = "→", [Key.Down] = "↓",
        [Key.Tab] = "Tab", [Key.Delete] = "Delete", [Key.Insert] = "Insert", [Key.Home] = "Home", [Key.End] = "End",
    };

    private readonly TextBlock _text = new() { Foreground = Brushes.White, FontSize = 22, FontWeight = FontWeights.SemiBold };
    private readonly Border _pill;
    private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromSeconds(1.5) };

    public KeystrokeDisplayOverlay() : base(WH_KEYBOARD_LL)
    {
        Width = 640;
        Height = 80;
        _pill = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 8, 18, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = _text,
        };
        Content = _pill;
        _fade.Tick += (_, _) => { _fade.Stop(); _pill.Visibility = Visibility.Collapsed; };
    }

    /// <summary>At the bottom of the primary screen, with nothing left from the last time.</summary>
    protected override void OnShown()
    {
        _pill.Visibility = Visibility.Collapsed;
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Bottom - Height - 24;
    }

    protected override void OnInput(nint message, nint data)
    {
        if (message != WM_KEYDOWN && message != WM_SYSKEYDOWN) return;
        // KBDLLHOOKSTRUCT starts with the virtual-key code.
        var label = Label(Marshal.ReadInt32(data));
        if (label is null) return;
        _text.Text = label;
        _pill.Visibility = Visibility.Visible;
        _fade.Stop();
        _fade.Start();
    }

    /// <summary>"Ctrl + Shift + S" for a shortcut, "Enter" for a named key; null for typing.</summary>
    private static string? Label(int vk)
    {
        var key = KeyInterop.KeyFromVirtualKey(vk);
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt
            or Key.LWin or Key.RWin)
            return null;
        bool ctrl = Down(VK_CONTROL), alt = Down(VK_MENU), win = Down(VK_LWIN) || Down(VK_RWIN), shift = Down(VK_SHIFT);
        var named = Names.TryGetValue(key, out var name) || key is >= Key.F1 and <= Key.F24;
        if (!ctrl && !alt && !win && !named) return null;

        var parts = new List<string>(5);
        if (ctrl) parts.Add("Ctrl");
        if (alt) parts.Add("Alt");
        if (shift) parts.Add("Shift");
        if (win) parts.Add("Win");
        parts.Add(name ?? (key is >= Key.D0 and <= Key.D9 ? ((char)('0' + (key - Key.D0))).ToString() : key.ToString()));
        return string.Join(" + ", parts);
    }

    private static bool Down(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
}
