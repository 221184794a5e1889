using System.Windows.Media;

namespace MelbeNor.UI.Annotation;

/// <summary>The drawing colours the annotation editor offers, in palette order (5 per row).</summary>
internal static class AnnoColors
{
    public static IReadOnlyList<Color> Palette { get; } = new[]
    {
        Color.FromRgb(0xFD, 0x57, 0x1D), // brand orange, the default
        Color.FromRgb(0xE5, 0x39, 0x35),
        Color.FromRgb(0xFB, 0xC0, 0x2D),
        Color.FromRgb(0x43, 0xA0, 0x47),
        Color.FromRgb(0x1E, 0x88, 0xE5),
        Color.FromRgb(0x8E, 0x24, 0xAA),
        Color.FromRgb(0xD8, 0x1B, 0x60),
        Color.FromRgb(0x1B, 0x1B, 0x1B),
        Color.FromRgb(0x75, 0x75, 0x75),
        Color.FromRgb(0xFF, 0xFF, 0xFF),
    };
}
