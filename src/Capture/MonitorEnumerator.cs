/*
 * Lists connected displays through Win32 calls and wraps them for a picker view. GetAll runs
 * EnumDisplayMonitors, queries each handle with GetMonitorInfo and builds a MonitorInfo, returning
 * primary displays first and then the rest in enumeration order. MonitorPickerVm pairs a prompt
 * with tile models, and each MonitorTileVm derives its display strings from one MonitorInfo.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;

namespace MelbeNor.Capture;

/// <summary>A single connected display, as enumerated from the OS.</summary>
internal sealed record MonitorInfo(
    string DeviceName,   // e.g. "\\.\DISPLAY1"
    Rect Bounds,
    bool IsPrimary,
    int Index);   // 0-based enumeration order

/// <summary>Enumerates all connected monitors using the Win32 EnumDisplayMonitors API.</summary>
internal static class MonitorEnumerator
{
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip,
                                                   EnumMonitorsDelegate lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref NativeMonitorInfo lpmi);

    /// <summary>
    /// Collects into two lists during the callback and concatenates them afterwards, so the primary
    /// moves to the front while Index still records enumeration order; with three monitors where
    /// the second is primary, the result holds Index values 1, 0, 2.
    /// </summary>
    internal static List<MonitorInfo> GetAll()
    {
        var primary = new List<MonitorInfo>();
        var others = new List<MonitorInfo>();
        // Advances only after a successful GetMonitorInfo, so a skipped monitor leaves no gap in
        // Index values.
        int i = 0;

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMon, IntPtr _, ref NativeRect _, IntPtr _) =>
        {
            // GetMonitorInfo reads cbSize to know which structure it was given, so this must be
            // set before the call.
            var info = new NativeMonitorInfo { cbSize = (uint)Marshal.SizeOf<NativeMonitorInfo>() };
            // Returning true keeps the enumeration going, so a monitor whose info cannot be read
            // is skipped instead of ending the walk.
            if (!GetMonitorInfo(hMon, ref info)) return true;

            var r = info.rcMonitor;
            var name = info.szDevice;
            // Converts edge coordinates to origin plus size in virtual-screen pixels; a monitor
            // left of the primary with left -1920 and right 0 gives X -1920 and Width 1920.
            var b = new Rect(r.left, r.top, r.right - r.left, r.bottom - r.top);
            bool isPrimary = (info.dwFlags & 1u) != 0u; // MONITORINFOF_PRIMARY
            var m = new MonitorInfo(name, b, isPrimary, i++);
            (m.IsPrimary ? primary : others).Add(m);
            return true;
        }, IntPtr.Zero);

        var result = new List<MonitorInfo>();
        result.AddRange(primary);
        result.AddRange(others);
        return result;
    }

    private delegate bool EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor,
                                               ref NativeRect lprcMonitor, IntPtr dwData);

    /// <summary>
    /// CharSet here must match GetMonitorInfo's so the marshalled szDevice buffer of 32 characters
    /// uses the same character width as the API call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NativeMonitorInfo
    {
        public uint cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private struct NativeRect { public int left, top, right, bottom; }
}

internal sealed class MonitorPickerVm
{
    public string Prompt { get; }
    public System.Collections.Generic.List<MonitorTileVm> Monitors { get; }

    public MonitorPickerVm(string prompt,
                               System.Collections.Generic.List<MonitorTileVm> monitors)
    {
        Prompt = prompt;
        Monitors = monitors;
    }
}

internal sealed class MonitorTileVm
{
    public MonitorInfo Monitor { get; }
    /// <summary>
    /// Strips the leading "\\.\" prefix, turning "\\.\DISPLAY2" into "DISPLAY2".
    /// </summary>
    public string DeviceName => Monitor.DeviceName.Replace("\\\\.\\", string.Empty);
    /// <summary>
    /// Numbers non-primary displays from one, so Index 2 is shown as "Display 3".
    /// </summary>
    public string Label => Monitor.IsPrimary ? "Primary Display" : $"Display {Monitor.Index + 1}";
    public string PrimaryLabel => Monitor.IsPrimary ? "● Primary" : string.Empty;
    /// <summary>
    /// Truncates the Rect size to whole pixels, such as "2560 × 1440".
    /// </summary>
    public string ResolutionLabel => $"{(int)Monitor.Bounds.Width} × {(int)Monitor.Bounds.Height}";

    public MonitorTileVm(MonitorInfo m) => Monitor = m;
}
