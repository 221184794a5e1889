using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Annotation;

namespace MelbeNor.UI.Annotation;

/// <summary>
/// The annotation editor itself, shared by every window that edits a document over an image: the
/// tool bar (tools, colour, size, undo/redo, delete) above an <see cref="AnnotationCanvas"/>.
/// </summary>
internal partial class AnnotationEditorView : UserControl
{
    /// <summary>Line width and text size of the Thin, Medium and Thick choices, in design units.</summary>
    private static readonly (double Stroke, double Text)[] Sizes = { (2, 14), (4, 20), (7, 28) };

    private readonly AnnotationDocument _doc;
    private readonly ColorPalettePopup _palette = new();

    public AnnotationEditorView(AnnotationDocument doc, BitmapSource image)
    {
        InitializeComponent();
        _doc = doc;
        Surface = new AnnotationCanvas(doc, image);
        CanvasHost.Child = Surface;

        foreach (var tool in Enum.GetValues<AnnotationTool>())
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("ToolButton"),
                Content = ToolGlyph(tool),
                ToolTip = ToolName(tool),
                IsChecked = tool == AnnotationTool.Select,
            };
            button.Checked += (_, _) => Surface.Tool = tool;
            ToolButtons.Children.Add(button);
        }

        ColorSwatch.Background = new SolidColorBrush(Surface.DrawColor);
        _palette.PlacementTarget = ColorButton;
        _palette.Placement = PlacementMode.Bottom;
        _palette.ColorSelected += c =>
        {
            Surface.DrawColor = c;
            ColorSwatch.Background = new SolidColorBrush(c);
            _palette.IsOpen = false;
        };
        SizeBox.SelectedIndex = 1;

        UndoButton.Content = IconLabel(RX.ArrowGoBack);
        RedoButton.Content = IconLabel(RX.ArrowGoForward);
        DeleteButton.Content = IconLabel(RX.DeleteBin);
        ClearButton.Content = IconLabel(RX.Eraser);
        _doc.Changed += UpdateButtons;
        Surface.SelectionChanged += UpdateButtons;
        UpdateButtons();
    }

    /// <summary>The drawing surface.</summary>
    public AnnotationCanvas Surface { get; }

    /// <summary>Ends typing and stops following the document, which may outlive the editor.</summary>
    public void Detach()
    {
        Surface.CommitTextEdit();
        _doc.Changed -= UpdateButtons;
        Surface.Detach();
    }

    /// <summary>An icon from <see cref="RxGlyphs"/>, with a label after it when one is given.</summary>
    internal static object IconLabel(RX icon, string? label = null)
    {
        var glyph = new TextBlock
        {
            Text = RxGlyphs.Text(icon),
            FontFamily = new FontFamily(RxGlyphs.FontFamily),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (label is null) return glyph;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys a text box or list already used (typing, its own undo) are not editor commands.
        if (e.Handled) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (ctrl && e.Key == Key.Z && !shift) Undo();
        else if (ctrl && (e.Key == Key.Y || (e.Key == Key.Z && shift))) Redo();
        else if (e.Key is Key.Delete or Key.Back) Surface.DeleteSelection();
        else if (e.Key == Key.Escape) Surface.ClearSelection();
        else return;
        e.Handled = true;
    }

    private void Undo()
    {
        Surface.CommitTextEdit();
        _doc.Undo();
    }

    private void Redo()
    {
        Surface.CommitTextEdit();
        _doc.Redo();
    }

    private void UpdateButtons()
    {
        UndoButton.IsEnabled = _doc.CanUndo;
        RedoButton.IsEnabled = _doc.CanRedo;
        DeleteButton.IsEnabled = Surface.HasSelection;
        ClearButton.IsEnabled = _doc.Items.Count > 0;
    }

    private void OnColorClick(object sender, RoutedEventArgs e) => _palette.IsOpen = true;

    private void OnSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Surface is null || SizeBox.SelectedIndex < 0) return;
        (Surface.StrokeWidth, Surface.TextSize) = Sizes[SizeBox.SelectedIndex];
    }

    private void OnUndo(object sender, RoutedEventArgs e) => Undo();

    private void OnRedo(object sender, RoutedEventArgs e) => Redo();

    private void OnDelete(object sender, RoutedEventArgs e) => Surface.DeleteSelection();

    private void OnClear(object sender, RoutedEventArgs e)
    {
        Surface.CommitTextEdit();
        _doc.Clear();
    }

    private static string ToolName(AnnotationTool tool) => tool switch
    {
        AnnotationTool.Select => "Select and move",
        AnnotationTool.Pen => "Pen",
        AnnotationTool.Highlighter => "Highlighter",
        AnnotationTool.Arrow => "Arrow",
        AnnotationTool.Line => "Line",
        AnnotationTool.Text => "Text",
        AnnotationTool.Callout => "Callout",
        AnnotationTool.FilledCallout => "Filled callout",
        AnnotationTool.Step => "Numbered step",
        AnnotationTool.Rectangle => "Rectangle",
        AnnotationTool.FilledRect => "Filled rectangle",
        AnnotationTool.Ellipse => "Ellipse",
        AnnotationTool.FilledEllipse => "Filled ellipse",
        AnnotationTool.Blur => "Blur",
        AnnotationTool.Spotlight => "Spotlight",
        AnnotationTool.Redact => "Redact",
        AnnotationTool.Crop => "Crop (click to remove)",
        _ => tool.ToString(),
    };

    private static object ToolGlyph(AnnotationTool tool)
    {
        var glyph = (TextBlock)IconLabel(tool switch
        {
            AnnotationTool.Select => RX.Cursor,
            AnnotationTool.Pen => RX.Pencil,
            AnnotationTool.Highlighter => RX.MarkPen,
            AnnotationTool.Arrow => RX.ArrowRightUp,
            AnnotationTool.Line => RX.Subtract,
            AnnotationTool.Text => RX.Text,
            AnnotationTool.Callout or AnnotationTool.FilledCallout => RX.Chat1,
            AnnotationTool.Step => RX.ListOrdered,
            AnnotationTool.Rectangle => RX.CheckboxBlank,
            AnnotationTool.FilledRect => RX.CheckboxFill,
            AnnotationTool.Ellipse => RX.Circle,
            AnnotationTool.FilledEllipse => RX.CircleFill,
            AnnotationTool.Blur => RX.ContrastDrop,
            AnnotationTool.Spotlight => RX.Focus3,
            AnnotationTool.Redact => RX.EyeOff,
            _ => RX.Crop,
        });
        glyph.FontSize = 16;
        if (tool != AnnotationTool.FilledCallout) return glyph;
        // The icon font has one callout glyph; the filled one shows it on a filled tile.
        glyph.FontSize = 12;
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "SurfaceBrush");
        var tile = new Border { Padding = new Thickness(3), CornerRadius = new CornerRadius(3), Child = glyph };
        tile.SetResourceReference(Border.BackgroundProperty, "InkBrush");
        return tile;
    }
}
