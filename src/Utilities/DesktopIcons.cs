using System.Runtime.InteropServices;

namespace MelbeNor.Utilities;

/// <summary>
/// Toggles the Windows desktop icon layer by flipping the visibility of the SHELLDLL_DefView
/// window that Explorer hosts under Progman or a WorkerW.
/// </summary>
internal static class DesktopIcons
{
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint childAfter, string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint hWnd);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>Shows/hides the desktop icons by toggling their host window.</summary>
    public static void Toggle()
    {
        var defView = FindDefView();
        if (defView == nint.Zero)
            return;

        // Acts as a toggle based on the current state, so calling it twice restores the original
        // visibility.
        ShowWindow(defView, IsWindowVisible(defView) ? SW_HIDE : SW_SHOW);
    }

    // Desktop icons live under either Progman or a WorkerW. Check Progman first, then any
    // top-level window that has SHELLDLL_DefView as a child.
    private static nint FindDefView()
    {
        var progMan = FindWindow("Progman", null);
        // With no Progman window, FindWindow returns zero and FindWindowEx searches from the
        // desktop instead, so this path can still match.
        var icons = FindWindowEx(progMan, nint.Zero, "SHELLDLL_DefView", null);
        if (icons != nint.Zero)
            return icons;

        nint found = nint.Zero;
        // EnumWindows stops when the callback returns false, so the first top-level window hosting
        // SHELLDLL_DefView wins; zero means none was found and Toggle does nothing.
        EnumWindows((hWnd, _) =>
        {
            var candidate = FindWindowEx(hWnd, nint.Zero, "SHELLDLL_DefView", null);
            if (candidate != nint.Zero)
            {
                found = candidate;
                return false;
            }
            return true;
        }, nint.Zero);
        return found;
    }
}
