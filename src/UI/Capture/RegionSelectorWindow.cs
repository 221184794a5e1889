using System.Windows;

namespace MelbeNor.Capture;

// SCAFFOLD: signatures only, written by the capture-windows work.
internal sealed class RegionSelectorWindow : Window
{
    internal static Rect? LastRegion { get; private set; }

    internal static CaptureResult? PickForCaptureWithImage() => throw new NotImplementedException();

    internal static CaptureResult? CaptureRegionDirect(Rect region) => throw new NotImplementedException();
}
