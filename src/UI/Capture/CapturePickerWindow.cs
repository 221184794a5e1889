using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelbeNor.UI;

namespace MelbeNor.Capture;

/// <summary>
/// The modal list the capture pickers share: a prompt, one row per choice and Cancel. A click on a
/// row closes the window with that choice; Cancel, Esc or the close box leave none.
/// </summary>
internal abstract class CapturePickerWindow : Window
{
    private readonly StackPanel _rows = new();
    private object? _choice;

    protected CapturePickerWindow(string prompt)
    {
        Title = "Capture";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        // The app lives in the tray, so the picker must come up over whatever window is in front.
        Topmost = true;
        FontFamily = AppFonts.Brand;
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
        SetResourceReference(ForegroundProperty, "InkBrush");

        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new TextBlock { Text = prompt, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var cancel = new Button { Content = "Cancel", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        cancel.SetResourceReference(StyleProperty, "FxButtonStyle");
        DockPanel.SetDock(cancel, Dock.Bottom);
        root.Children.Add(cancel);

        root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>Adds a row showing an icon, a title and a grey detail line.</summary>
    protected void AddChoice(object value, RX icon, string title, string detail)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        var sub = new TextBlock { Text = detail, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "InkSoftBrush");
        text.Children.Add(sub);

        var glyph = new TextBlock { Text = RxGlyphs.Text(icon), FontFamily = new FontFamily(RxGlyphs.FontFamily), FontSize = 20, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // The button style centres its content, so the row takes the list's width itself.
        var row = new DockPanel { Width = 360 };
        row.Children.Add(glyph);
        row.Children.Add(text);

        var button = new Button { Content = row, Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand };
        button.SetResourceReference(StyleProperty, "FxButtonStyle");
        button.Click += (_, _) => { _choice = value; Close(); };
        _rows.Children.Add(button);
    }

    /// <summary>Shows the window modally and returns the clicked choice, or null.</summary>
    protected T? ShowPick<T>() where T : class
    {
        if (_rows.Children.Count == 0) AddEmptyNote();
        ShowDialog();
        return _choice as T;
    }

    private void AddEmptyNote()
    {
        var note = new TextBlock { Text = "Nothing to capture was found.", Margin = new Thickness(0, 4, 0, 4) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "InkSoftBrush");
        _rows.Children.Add(note);
    }
}
