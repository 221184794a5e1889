using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelbeNor.Capture;

/// <summary>
/// A capture pinned over the other windows at its screen size (at most 80% of the work area):
/// borderless, dragged by the image, closed with Esc, a double click or its × button.
/// </summary>
internal sealed class PinnedScreenshotWindow : Window
{
    internal PinnedScreenshotWindow(BitmapSource image)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x54, 0xC4, 0xFC));
        Title = "Pinned screenshot";

        var picture = new Image { Source = image, Stretch = Stretch.Fill };
        var close = new Button
        {
            Content = "✕",
            Width = 26,
            Height = 26,
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Close();
        var root = new Grid { Children = { picture, close } };
        root.MouseEnter += (_, _) => close.Visibility = Visibility.Visible;
        root.MouseLeave += (_, _) => close.Visibility = Visibility.Collapsed;
        Content = root;

        // A capture is in screen pixels; at 150% scaling 1 pixel is 2/3 of a unit here, so the
        // pinned image covers exactly what was captured, unless it must shrink to fit.
        Loaded += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            double w = image.PixelWidth / dpi.DpiScaleX, h = image.PixelHeight / dpi.DpiScaleY;
            var area = SystemParameters.WorkArea;
            double fit = Math.Min(1, Math.Min(area.Width * 0.8 / w, area.Height * 0.8 / h));
            picture.Width = w * fit;
            picture.Height = h * fit;
            // Centred again, as the size changed after the window was placed.
            UpdateLayout();
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Top + (area.Height - ActualHeight) / 2;
        };
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) Close();
        else DragMove();
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        base.OnKeyDown(e);
    }
}
