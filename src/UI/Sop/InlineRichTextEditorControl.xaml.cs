/*
 * An inline rich-text editor control that loads the Html property into a RichTextBox each time it
 * becomes visible. It reports every user edit as a bubbling ContentChanged event carrying both
 * HTML and plain text, and raises EditorClosed on Escape or when keyboard focus leaves the
 * control. HtmlFlow converts HTML to a FlowDocument and back. The toolbar handlers format only a
 * non-empty selection, and the _loading flag keeps programmatic loads from being reported as
 * edits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Documents;

namespace MelbeNor.UI.Sop;

public partial class InlineRichTextEditorControl : UserControl
{
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.Register(nameof(Html), typeof(string), typeof(InlineRichTextEditorControl), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty EditorTitleProperty =
        DependencyProperty.Register(nameof(EditorTitle), typeof(string), typeof(InlineRichTextEditorControl), new PropertyMetadata(string.Empty));

    public static readonly RoutedEvent ContentChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(ContentChanged), RoutingStrategy.Bubble, typeof(EventHandler<RichTextChangedEventArgs>), typeof(InlineRichTextEditorControl));

    public static readonly RoutedEvent EditorClosedEvent =
        EventManager.RegisterRoutedEvent(nameof(EditorClosed), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InlineRichTextEditorControl));

    /// <summary>
    /// True only while LoadAndFocus replaces the document, so any TextChanged raised by that
    /// assignment is not reported as a user edit.
    /// </summary>
    private bool _loading;

    public string Html
    {
        get => (string)GetValue(HtmlProperty);
        set => SetValue(HtmlProperty, value);
    }

    public string EditorTitle
    {
        get => (string)GetValue(EditorTitleProperty);
        set => SetValue(EditorTitleProperty, value);
    }

    public event EventHandler<RichTextChangedEventArgs> ContentChanged
    {
        add => AddHandler(ContentChangedEvent, value);
        remove => RemoveHandler(ContentChangedEvent, value);
    }

    public event RoutedEventHandler EditorClosed
    {
        add => AddHandler(EditorClosedEvent, value);
        remove => RemoveHandler(EditorClosedEvent, value);
    }

    public InlineRichTextEditorControl()
    {
        InitializeComponent();
        // The document is rebuilt from Html on every show, so changes made to Html while hidden
        // are picked up; becoming hidden does nothing here.
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) LoadAndFocus();
        };
        LostKeyboardFocus += OnLostKeyboardFocus;
    }

    private void LoadAndFocus()
    {
        _loading = true;
        Editor.Document = HtmlFlow.ToFlowDocument(Html);
        _loading = false;

        // Focus and caret placement are queued at Input priority instead of run inline, so they
        // happen after the current visibility-change handling; the caret goes to the end of the
        // loaded text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Editor.Focus();
            Editor.CaretPosition = Editor.Document.ContentEnd;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Editor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;

        var textRange = new TextRange(Editor.Document.ContentStart, Editor.Document.ContentEnd);
        // The plain text drops trailing CR/LF left by the final paragraph break, e.g. "Hi\r\n"
        // becomes "Hi".
        RaiseEvent(new RichTextChangedEventArgs(
            ContentChangedEvent,
            this,
            HtmlFlow.ToHtml(Editor.Document),
            textRange.Text.TrimEnd('\r', '\n')));
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RaiseClosed();
            // Marking Escape handled stops it from reaching the RichTextBox or other handlers
            // after the close is raised.
            e.Handled = true;
        }
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // LostKeyboardFocus also bubbles up when focus moves between children, such as from the
        // editor to a toolbar button, so the editor closes only when focus has left the whole
        // control.
        if (!IsKeyboardFocusWithin)
            RaiseClosed();
    }

    private void RaiseClosed()
    {
        RaiseEvent(new RoutedEventArgs(EditorClosedEvent, this));
    }

    private void Heading_Click(object sender, RoutedEventArgs e)
    {
        var selection = Editor.Selection;
        if (selection.IsEmpty) return;

        var currentSize = selection.GetPropertyValue(TextElement.FontSizeProperty);
        // A mixed selection returns a non-double value and counts as not a heading. For example,
        // 18 toggles back to 12.5 normal, while 12.5 becomes 18 bold.
        var isHeading = currentSize is double size && size >= 17;
        selection.ApplyPropertyValue(TextElement.FontSizeProperty, isHeading ? 12.5 : 18d);
        selection.ApplyPropertyValue(TextElement.FontWeightProperty, isHeading ? FontWeights.Normal : FontWeights.Bold);
        Editor.Focus();
    }

    private void Quote_Click(object sender, RoutedEventArgs e)
    {
        var selection = Editor.Selection;
        if (selection.IsEmpty) return;
        // A quote is rendered as a paragraph-level indent plus italic on the selected text.
        EditingCommands.IncreaseIndentation.Execute(null, Editor);
        selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
        Editor.Focus();
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        var selection = Editor.Selection;
        if (selection.IsEmpty) return;
        // This only styles the selection like a link (blue, underlined); no Hyperlink element or
        // target is created.
        selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(Color.FromRgb(47, 127, 196)));
        selection.ApplyPropertyValue(Inline.TextDecorationsProperty, TextDecorations.Underline);
        Editor.Focus();
    }

    private void ClearFormatting_Click(object sender, RoutedEventArgs e)
    {
        var selection = Editor.Selection;
        if (selection.IsEmpty) return;
        selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
        selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
        selection.ApplyPropertyValue(TextElement.FontSizeProperty, 12.5);
        // Null removes any underline that Link_Click applied.
        selection.ApplyPropertyValue(Inline.TextDecorationsProperty, null);
        // Falls back to black when there is no running Application or no InkBrush resource.
        selection.ApplyPropertyValue(TextElement.ForegroundProperty, Application.Current?.TryFindResource("InkBrush") as Brush ?? Brushes.Black);
        Editor.Focus();
    }
}

/// <summary>
/// Carries one edit's content in both HTML and trimmed plain-text forms for ContentChanged
/// listeners.
/// </summary>
public sealed class RichTextChangedEventArgs : RoutedEventArgs
{
    public string Html { get; }
    public string Plain { get; }

    public RichTextChangedEventArgs(RoutedEvent routedEvent, object source, string html, string plain)
        : base(routedEvent, source)
    {
        Html = html;
        Plain = plain;
    }
}
