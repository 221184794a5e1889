using System.Windows;

namespace MelbeNor.UI.Overlays;

/// <summary>
/// A floating, click-through window that follows a low-level input hook while it is shown. The
/// hook runs on this window's thread, which installed it, so <see cref="OnInput"/> may touch the
/// window; it must return quickly.
/// </summary>
internal abstract class HookOverlayWindow : Window
{
    private readonly int _hookId;
    // Kept in a field: the hook calls it as long as it is installed.
    private readonly NativeMethods.HookProc _proc;
    private nint _hook;

    protected HookOverlayWindow(int hookId)
    {
        _hookId = hookId;
        OverlayWindows.MakeFloating(this);
        _proc = (code, message, data) =>
        {
            if (code >= 0) OnInput(message, data);
            return NativeMethods.CallNextHookEx(_hook, code, message, data);
        };
        SourceInitialized += (_, _) => OverlayWindows.MakeClickThrough(this);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Hook();
            else Unhook();
        };
    }

    /// <summary>One input event: the window message and the hook's struct.</summary>
    protected abstract void OnInput(nint message, nint data);

    /// <summary>Called as the window shows, before the hook is installed.</summary>
    protected virtual void OnShown() { }

    protected override void OnClosed(EventArgs e)
    {
        Unhook();
        base.OnClosed(e);
    }

    private void Hook()
    {
        OnShown();
        if (_hook == 0)
            _hook = NativeMethods.SetWindowsHookEx(_hookId, _proc, NativeMethods.GetModuleHandle(null), 0);
    }

    private void Unhook()
    {
        if (_hook == 0) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
