using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using MelbeNor.Network;
using WinRT;

namespace MelbeNor.UI.Overlays;

/// <summary>Interop shim — GetForWindow isn't projected in net8.0.</summary>
[ComImport]
[Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDataTransferManagerInterop
{
    /// <summary>
    /// Declaration order is the COM vtable order after IUnknown, so reordering these two methods
    /// calls the wrong native slot. Built-in COM marshalling can't return a projected WinRT
    /// class, so the raw pointer comes back for <see cref="DataTransferManager.FromAbi"/>.
    /// </summary>
    nint GetForWindow(nint appWindow, [In] ref Guid riid);
    void ShowShareUIForWindow(nint appWindow);
}
