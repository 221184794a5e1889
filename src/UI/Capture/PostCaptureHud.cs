using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelbeNor.UI;

namespace MelbeNor.Capture;

/// <summary>
/// The small card in the bottom-right corner after a capture: the image, and buttons to open it in
/// the editor, copy, save as, pin and delete. It takes no focus and closes itself after a few
/// seconds unless the mouse is on it. The image can be dragged out (as a picture and as the file).
/// </summary>
internal sealed class PostCaptureHud : Window
{
    private readonly DispatcherTimer _autoClose = new() { Interval = TimeSpan.FromSeconds(8) };
    private Point? _pressedAt;

    internal PostCaptureHud(BitmapSource image, string filePath, Action open, Action copy, Action saveAs, Action pin, Action delete)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = 300;
        SizeToContent = SizeToContent.Height;
        FontFamily = AppFonts.Brand;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        SetResourceReference(BorderBrushProperty, "LineBrush");
        BorderThickness = new Thickness(1);

        var picture = new Image { Source = image, Stretch = Stretch.Uniform, MaxHeight = 170, Cursor = Cursors.Hand, ToolTip = filePath };
        picture.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { Run(open); return; }
            _pressedAt = e.GetPosition(this);
        };
        picture.MouseMove += (_, e) =>
        {
            if (_pressedAt is not { } at || e.LeftButton != MouseButtonState.Pressed) return;
            var now = e.GetPosition(this);
            if (Math.Abs(now.X - at.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(now.Y - at.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _pressedAt = null;
            var data = new DataObject();
            data.SetImage(image);
            data.SetFileDropList(new StringCollection { filePath });
            // The card must not close under its own drag.
            _autoClose.Stop();
            DragDrop.DoDragDrop(picture, data, DragDropEffects.Copy);
            _autoClose.Start();
        };

        var buttons = new UniformGrid { Columns = 6 };
        buttons.Children.Add(Action(RX.Pencil, "Open in editor", () => Run(open)));
        buttons.Children.Add(Action(RX.FileCopy, "Copy", copy));
        buttons.Children.Add(Action(RX.Save, "Save as…", () => Run(saveAs)));
        buttons.Children.Add(Action(RX.Pushpin, "Pin to screen", () => Run(pin)));
        buttons.Children.Add(Action(RX.DeleteBin, "Delete", () => Run(delete)));
        buttons.Children.Add(Action(RX.CloseFill, "Close", Close));

        var stack = new StackPanel { Margin = new Thickness(10) };
        stack.Children.Add(picture);
        stack.Children.Add(buttons);
        Content = stack;

        _autoClose.Tick += (_, _) => Close();
        MouseEnter += (_, _) => _autoClose.Stop();
        MouseLeave += (_, _) => _autoClose.Start();
        Loaded += (_, _) => _autoClose.Start();
        Closed += (_, _) => _autoClose.Stop();
        // Kept in the corner of the primary work area as the height settles.
        SizeChanged += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
    }

    /// <summary>Runs an action that is done with the capture card, then closes the card.</summary>
    private void Run(Action action)
    {
        Close();
        action();
    }

    private static Button Action(RX icon, string tip, Action onClick)
    {
        var b = new Button
        {
            Content = RxGlyphs.Text(icon),
            FontFamily = new FontFamily(RxGlyphs.FontFamily),
            FontSize = 15,
            ToolTip = tip,
            Padding = new Thickness(0, 6, 0, 6),
            Margin = new Thickness(2, 8, 2, 0),
        };
        b.SetResourceReference(StyleProperty, "FxButtonStyle");
        b.Click += (_, _) => onClick();
        return b;
    }
}
