using System.Runtime.InteropServices;

namespace MelbeNor.UI.Overlays;

/// <summary>
/// P/Invoke declarations kept tiny — pure UI chrome in the overlay doesn't
/// warrant pulling in Windows.Win32.* codegen. Low-level keyboard hook is
/// the exception (critical path in CaptureStudio).
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    internal static extern nint CallNextHookEx(
        nint hhk, int nCode, nint wParam, nint lParam);

    // Signature duplicated so other callers don't need to reach into
    // CaptureStudio's private P/Invoke. The hook handle is a plain nint (the
    // marshaller cannot create the abstract SafeHandle); UnhookWindowsHookEx frees it.
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
    internal static extern nint SetWindowsHookEx(
        int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandle(string? moduleName);

    [DllImport("user32.dll")]
    internal static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll")]
    internal static extern int SetWindowLong(nint hWnd, int index, int value);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Keep the delegate passed to SetWindowsHookEx referenced while the hook is installed, or the
    /// garbage collector can free it while native code still calls it.
    /// </summary>
    internal delegate nint HookProc(int nCode, nint wParam, nint lParam);
}
