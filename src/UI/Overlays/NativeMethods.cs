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
    // CaptureStudio's private P/Invoke — they get it via the SafeHandle.
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
    internal static extern SafeHandle SetWindowsHookEx(
        int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    /// <summary>
    /// Keep the delegate passed to SetWindowsHookEx referenced while the hook is installed, or the
    /// garbage collector can free it while native code still calls it.
    /// </summary>
    internal delegate nint HookProc(int nCode, nint wParam, nint lParam);
}
