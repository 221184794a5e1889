using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelbeNor.UI.Screenshot;

/// <summary>
/// The "screenshot" section of the main window, bound to the ScreenshotViewModel singleton. A click
/// on a card opens it in the editor; a drag carries it out as a PNG file.
/// </summary>
public partial class ScreenshotView : UserControl
{
    private (Point At, CaptureCardVm Card)? _pressed;

    public ScreenshotView()
    {
        InitializeComponent();
        foreach (var icon in new[] { RX.Fullscreen, RX.Crop, RX.Window, RX.Grid, RX.ExternalLink, RX.DeleteBin })
            Resources["Glyph" + icon] = RxGlyphs.Text(icon);
        Resources["GlyphFont"] = new FontFamily(RxGlyphs.FontFamily);
        DataContext = (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<ScreenshotViewModel>();
    }

    private ScreenshotViewModel? ViewModel => DataContext as ScreenshotViewModel;

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CaptureCardVm card }) _pressed = (e.GetPosition(this), card);
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A press that did not become a drag, released on the same card, opens it.
        var pressed = _pressed;
        _pressed = null;
        if (pressed is { } p && sender is FrameworkElement { DataContext: CaptureCardVm card } && card == p.Card)
            ViewModel?.RaiseOpenAnnotation(card.Record);
    }

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (_pressed is not { } p || e.LeftButton != MouseButtonState.Pressed || sender is not FrameworkElement source) return;
        var now = e.GetPosition(this);
        if (Math.Abs(now.X - p.At.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(now.Y - p.At.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _pressed = null;

        var path = p.Card.PreparePngForDrag();
        if (path is null) return;
        using var ghost = p.Card.Thumbnail is { } thumb ? new DragGhost(thumb, this) : null;
        ghost?.Show();
        GiveFeedbackEventHandler follow = (_, _) => ghost?.MoveToCursor();
        source.GiveFeedback += follow;
        try
        {
            DragDrop.DoDragDrop(source, new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy);
        }
        finally { source.GiveFeedback -= follow; }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CaptureCardVm card }) ViewModel?.DeleteCapture(card);
    }
}
