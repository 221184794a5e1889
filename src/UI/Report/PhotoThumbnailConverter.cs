using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MelbeNor.UI.Report;

/// <summary>
/// A photo's file path to a small thumbnail, read into memory so the file stays free to delete
/// when the photo is removed. A file WPF can't decode shows nothing.
/// </summary>
internal sealed class PhotoThumbnailConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 320;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
