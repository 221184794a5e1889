/*
 * Converts between stored HTML fragments and WPF FlowDocuments in both directions. Loading
 * sanitizes the string, wraps it in a synthetic root and walks the parsed tree: block tags become
 * Paragraphs or Lists, and inline tags fold into a Fmt value that styles each Run. Saving walks
 * Paragraphs and Lists back into a small tag set, so formatting outside it is lost on a round
 * trip. HtmlPresenter attaches the loader to a RichTextBox so a bound string redraws it.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;

namespace MelbeNor.UI.Sop;

/// <summary>
/// Bridges HTML rich-text strings and a WPF <see cref="FlowDocument"/> for the
/// rich-text editors/previews: <see cref="ToFlowDocument"/> loads the HTML and
/// <see cref="ToHtml"/> writes the edited content back out.
/// </summary>
internal static class HtmlFlow
{
    // ---------- HTML -> FlowDocument ----------

    /// <summary>Always returns a document with at least one (possibly empty) paragraph.</summary>
    internal static FlowDocument ToFlowDocument(string? html)
    {
        var doc = new FlowDocument { PagePadding = new Thickness(0) };
        if (string.IsNullOrWhiteSpace(html))
        {
            doc.Blocks.Add(new Paragraph());
            return doc;
        }

        try
        {
            // The synthetic root is needed because a fragment such as "<p>a</p><p>b</p>" has two
            // roots and would not parse alone; anything still not well-formed after Sanitize, like
            // an unclosed <p>, throws into the catch below.
            var root = XElement.Parse("<root>" + Sanitize(html) + "</root>", LoadOptions.PreserveWhitespace);
            BuildTopLevel(root, doc);
        }
        catch
        {
            // Lenient fallback: never let a malformed value blank the editor/preview.
            doc.Blocks.Clear();
            // StripTags works on the raw string, so the fallback shows its text with tags removed
            // and entities decoded.
            doc.Blocks.Add(new Paragraph(new Run(StripTags(html))));
        }

        // Parsing can succeed yet add no blocks, for example when the input holds only a comment,
        // which the walker skips, so the empty-paragraph guarantee is applied again here.
        if (!doc.Blocks.Any())
        {
            doc.Blocks.Add(new Paragraph());
        }
        return doc;
    }

    private static void BuildTopLevel(XElement root, FlowDocument doc)
    {
        // Collects consecutive top-level text and inline elements into one paragraph; Flush emits
        // it before the next block so document order is kept. For "Hi <b>there</b><p>x</p>" this
        // yields a paragraph with runs "Hi " and bold "there", then a paragraph "x".
        Paragraph? loose = null;

        void Flush()
        {
            if (loose != null)
            {
                doc.Blocks.Add(loose);
                loose = null;
            }
        }

        foreach (var node in root.Nodes())
        {
            if (node is XElement el && IsBlock(el.Name.LocalName))
            {
                Flush();
                doc.Blocks.Add(BlockFor(el));
            }
            else if (node is XText text)
            {
                // Whitespace-only text between top-level blocks, such as newlines from indented
                // markup, is dropped so it does not become empty paragraphs.
                if (string.IsNullOrWhiteSpace(text.Value))
                {
                    continue;
                }
                loose ??= new Paragraph();
                loose.Inlines.Add(new Run(text.Value));
            }
            else if (node is XElement inlineEl)
            {
                loose ??= new Paragraph();
                AddInlines(inlineEl, loose.Inlines, new Fmt());
            }
        }

        Flush();
    }

    private static bool IsBlock(string name) => name.ToLowerInvariant() switch
    {
        "p" or "div" or "pre" or "ul" or "ol" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "blockquote" => true,
        _ => false,
    };

    /// <summary>Renders a block element: real List for ul/ol, marked-up paragraph otherwise.</summary>
    private static Block BlockFor(XElement el)
    {
        var name = el.Name.LocalName.ToLowerInvariant();

        if (name is "ul" or "ol")
        {
            // Only direct li children are read; any other child of ul/ol is ignored, and each item
            // holds exactly one paragraph.
            var list = new List { MarkerStyle = name == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
            foreach (var li in el.Elements().Where(e => e.Name.LocalName.Equals("li", StringComparison.OrdinalIgnoreCase)))
            {
                var p = new Paragraph();
                AddInlines(li, p.Inlines, new Fmt());
                list.ListItems.Add(new ListItem(p));
            }
            return list;
        }

        var para = new Paragraph();
        // Matches h1 through h6; the 18-point size meets WriteBlock's 17-point threshold, so these
        // come back out as h3. Other block tags such as div, pre and blockquote become plain
        // paragraphs.
        if (name.Length == 2 && name[0] == 'h' && char.IsDigit(name[1]))
        {
            para.FontSize = 18;
            para.FontWeight = FontWeights.Bold;
        }
        AddInlines(el, para.Inlines, new Fmt());
        return para;
    }

    /// <summary>Walks inlines carrying b/strong, i/em, u formatting onto Runs.</summary>
    private static void AddInlines(XElement el, InlineCollection inlines, Fmt fmt)
    {
        // Fmt is a value passed down by copy, so a with-expression adds formatting only for that
        // subtree: "<b>a<i>b</i></b>c" gives bold "a", bold italic "b" and plain "c".
        foreach (var node in el.Nodes())
        {
            if (node is XText text)
            {
                inlines.Add(MakeRun(text.Value, fmt));
            }
            else if (node is XElement child)
            {
                switch (child.Name.LocalName.ToLowerInvariant())
                {
                    case "strong" or "b":
                        AddInlines(child, inlines, fmt with { Bold = true });
                        break;
                    case "em" or "i":
                        AddInlines(child, inlines, fmt with { Italic = true });
                        break;
                    case "u":
                        AddInlines(child, inlines, fmt with { Underline = true });
                        break;
                    case "br":
                        inlines.Add(new LineBreak());
                        break;
                    case "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "ul" or "ol" or "li" or "div" or "p":
                        // Tolerate nested block content: keep its text, breaking before it (unless first).
                        if (inlines.Count > 0)
                        {
                            inlines.Add(new LineBreak());
                        }
                        AddInlines(child, inlines, fmt);
                        break;
                    default:
                        // Unknown inline tag: keep descending so plain text inside survives.
                        AddInlines(child, inlines, fmt);
                        break;
                }
            }
        }
    }

    private static Run MakeRun(string text, Fmt fmt)
    {
        var run = new Run(text);
        if (fmt.Bold)
        {
            run.FontWeight = FontWeights.Bold;
        }
        if (fmt.Italic)
        {
            run.FontStyle = FontStyles.Italic;
        }
        if (fmt.Underline)
        {
            run.TextDecorations = TextDecorations.Underline;
        }
        return run;
    }

    // ---------- FlowDocument -> HTML ----------

    /// <summary>
    /// Serializes the document back to a minimal subset: &lt;p&gt;, &lt;h3&gt;, &lt;br&gt;,
    /// &lt;b&gt;, &lt;i&gt;, &lt;u&gt;, &lt;ul&gt;/&lt;ol&gt;/&lt;li&gt;.
    /// </summary>
    internal static string ToHtml(FlowDocument doc)
    {
        var sb = new StringBuilder();

        foreach (var block in doc.Blocks)
        {
            WriteBlock(block, sb);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Blocks other than Paragraph and List, such as sections or tables, produce no output.
    /// </summary>
    private static void WriteBlock(Block block, StringBuilder sb)
    {
        if (block is Paragraph para)
        {
            // A paragraph counts as a heading when its size is at least 17 or its own weight is
            // Bold; the loader's 18-point bold headings meet both tests and are all written as h3.
            var tag = para.FontSize >= 17 || para.FontWeight == FontWeights.Bold ? "h3" : "p";
            sb.Append('<').Append(tag).Append('>');
            WriteInlines(para.Inlines, sb);
            sb.Append("</").Append(tag).Append('>');
        }
        else if (block is List list)
        {
            var tag = list.MarkerStyle == TextMarkerStyle.Decimal ? "ol" : "ul";
            sb.Append('<').Append(tag).Append('>');
            foreach (var item in list.ListItems)
            {
                sb.Append("<li>");
                // Only paragraphs inside an item are written, and several paragraphs in one item
                // are joined with nothing between them.
                foreach (var itemBlock in item.Blocks)
                {
                    if (itemBlock is Paragraph p)
                    {
                        WriteInlines(p.Inlines, sb);
                    }
                }
                sb.Append("</li>");
            }
            sb.Append("</").Append(tag).Append('>');
        }
    }

    private static void WriteInlines(InlineCollection inlines, StringBuilder sb)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                // Close tags are inserted at the front so they nest in reverse of the opening
                // order: a bold italic run becomes <b><i>text</i></b>.
                var open = new StringBuilder();
                var close = new StringBuilder();
                if (run.FontWeight == FontWeights.Bold) { open.Append("<b>"); close.Insert(0, "</b>"); }
                if (run.FontStyle == FontStyles.Italic) { open.Append("<i>"); close.Insert(0, "</i>"); }
                var deco = run.TextDecorations;
                // Any non-empty decoration collection, not only an underline, is written as <u>.
                if (deco != null && deco.Count > 0) { open.Append("<u>"); close.Insert(0, "</u>"); }
                sb.Append(open).Append(Escape(run.Text)).Append(close);
            }
            else if (inline is LineBreak)
            {
                sb.Append("<br/>");
            }
            else if (inline is Span span)
            {
                // A Span's children are written in place with no tag of their own, so the output
                // carries only what each Run reports; inline types other than Run, LineBreak and
                // Span are skipped.
                WriteInlines(span.Inlines, sb);
            }
        }
    }

    internal static string StripTags(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }
        // Removes anything shaped like a tag, then decodes entities, so "<b>a &amp; b</b>" becomes
        // "a & b"; the result is plain text, not HTML.
        return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", string.Empty)).Trim();
    }

    internal static string WrapPlain(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        return "<p>" + Escape(text) + "</p>";
    }

    /// <summary>
    /// Covers the three characters that would otherwise alter element structure when the output is
    /// parsed again; null yields an empty string.
    /// </summary>
    private static string Escape(string? s) => (s ?? string.Empty)
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;");

    /// <summary>
    /// Normalizes raw rich-text HTML for the loader: XHTML-closes br/hr tags, drops
    /// images and other void media tags, and maps &amp;nbsp; to a numeric entity so
    /// XElement.Parse accepts it.
    /// </summary>
    private static string Sanitize(string html)
    {
        // Rewrites "<br>", "<br >" and "<br/>" alike to the self-closed form, keeping the tag's
        // case, so it no longer needs a closing partner to parse.
        html = Regex.Replace(html, @"<\s*(br|hr)\s*/?\s*>", "<$1/>", RegexOptions.IgnoreCase);
        // These void tags have no closing tag in HTML and would stop the parse, so they are
        // removed along with their attributes.
        html = Regex.Replace(html, @"<\s*(img|input|meta|link|col|area|base|source)\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        html = html.Replace("&nbsp;", "&#160;");
        return html;
    }

    /// <summary>
    /// All flags default to off, so new Fmt() means unformatted text and each with-expression
    /// yields a changed copy.
    /// </summary>
    private readonly record struct Fmt(bool Bold = false, bool Italic = false, bool Underline = false);
}

/// <summary>
/// Attached property that renders an HTML string into a <see cref="RichTextBox"/>
/// by replacing its document whenever the source changes.
/// </summary>
internal static class HtmlPresenter
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached("Source", typeof(string), typeof(HtmlPresenter),
            new PropertyMetadata(null, OnSourceChanged));

    public static void SetSource(DependencyObject d, string? value) => d.SetValue(SourceProperty, value);

    public static string? GetSource(DependencyObject d) => (string?)d.GetValue(SourceProperty);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextBox rtb)
        {
            // A new document replaces the old one on every change, discarding any edits made in
            // the box; targets that are not a RichTextBox are ignored.
            rtb.Document = HtmlFlow.ToFlowDocument(e.NewValue as string);
        }
    }
}
