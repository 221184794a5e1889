// The few WPF types the linked annotation model and serializer name, so they compile on plain
// net10.0. Color is a plain value; the imaging types only let the ZIP half of SelvafenSerializer
// compile and throw if a test reaches it.
namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
    }

    public static class Colors
    {
        public static Color Black => Color.FromRgb(0, 0, 0);
        public static Color Yellow => Color.FromRgb(255, 255, 0);
        public static Color OrangeRed => Color.FromRgb(255, 69, 0);
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource;

    public enum BitmapCacheOption { OnLoad }

    public sealed class BitmapImage : BitmapSource
    {
        public Stream? StreamSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public void BeginInit() => throw new PlatformNotSupportedException();
        public void EndInit() => throw new PlatformNotSupportedException();
        public void Freeze() => throw new PlatformNotSupportedException();
    }

    public sealed class BitmapFrame
    {
        public static BitmapFrame Create(BitmapSource source) => throw new PlatformNotSupportedException();
    }

    public sealed class PngBitmapEncoder
    {
        public List<BitmapFrame> Frames { get; } = [];
        public void Save(Stream stream) => throw new PlatformNotSupportedException();
    }
}
