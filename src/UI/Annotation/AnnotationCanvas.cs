using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Annotation;
using WpfPoint = System.Windows.Point;

namespace MelbeNor.UI.Annotation;

/// <summary>
/// The drawing surface of the annotation editor: a base image with an <see cref="AnnotationDocument"/>'s
/// elements over it, edited with the chosen <see cref="AnnotationTool"/>. Element coordinates are in
/// the <see cref="CanvasUnits"/> design space, in which the image sits contain-fitted exactly as
/// <see cref="AnnotationRenderer"/> maps it, so what shows here is what an export flattens.
/// Every edit goes through the document, so its undo history and Changed event see it.
/// </summary>
internal sealed class AnnotationCanvas : Canvas
{
    /// <summary>Side of a resize handle, in screen pixels.</summary>
    private const double HandleSize = 8;
    /// <summary>How far off a shape or handle a press still hits it, in screen pixels.</summary>
    private const double HitSlop = 6;
    /// <summary>Width of a new callout bubble, in design units.</summary>
    private const double NewCalloutWidth = 160;

    private readonly AnnotationDocument _doc;
    private readonly BitmapSource _image;
    // Design space -> image pixels: pixel = (design - offset) * scale.
    private readonly double _offX, _offY, _scale;
    private readonly List<string> _selection = new();

    private AnnotationTool _tool = AnnotationTool.Select;
    private Color _drawColor = AnnoColors.Palette[0];

    // A select-tool drag in progress, its resize handle (0 TL, 1 T, 2 TR, 3 R, 4 BR, 5 B, 6 BL,
    // 7 L), the selection's box when it began, and the elements as the drag would leave them.
    private DragMode? _drag;
    private int _handle;
    private Rect _dragBox;
    private Dictionary<string, AnnotationElement>? _preview;

    // A shape, freehand stroke or crop being drawn; none of them is in the document yet.
    private AnnotationElement? _draft;
    private List<StrokePoint>? _stroke;
    private Rect? _cropDraft;
    private WpfPoint _drawStart;

    // Text typed into a text element or callout: the box over it and the element as typed so far.
    private TextBox? _editBox;
    private AnnotationElement? _editing;
    private bool _editingIsNew;
    private double _editStartWidth;

    public AnnotationCanvas(AnnotationDocument doc, BitmapSource image)
    {
        _doc = doc;
        _image = image;
        (_offX, _offY, _scale) = AnnotationRenderer.ComputeUniformFit(image.PixelWidth, image.PixelHeight);
        Background = Brushes.Transparent;
        ClipToBounds = true;
        Focusable = true;
        FocusVisualStyle = null;
        _doc.Changed += OnDocChanged;
    }

    /// <summary>Raised when the selected elements change.</summary>
    public event Action? SelectionChanged;

    public bool HasSelection => _selection.Count > 0;

    public AnnotationTool Tool
    {
        get => _tool;
        set
        {
            CommitTextEdit();
            _tool = value;
            if (value != AnnotationTool.Select) SetSelection(Array.Empty<string>());
            Cursor = value switch
            {
                AnnotationTool.Select => null,
                AnnotationTool.Text => Cursors.IBeam,
                _ => Cursors.Cross,
            };
        }
    }

    /// <summary>Colour of new elements; setting it also recolours the selected ones.</summary>
    public Color DrawColor
    {
        get => _drawColor;
        set
        {
            _drawColor = value;
            var recoloured = SelectedElements()
                .Where(e => e is not (BlurElement or SpotlightElement or RedactElement))
                .Select(e => e with { DrawColor = value })
                .ToList();
            ReplaceAll(recoloured);
        }
    }

    /// <summary>Line width of new shapes, in design units.</summary>
    public double StrokeWidth { get; set; } = 4;

    /// <summary>Font size of new text, in design units.</summary>
    public double TextSize { get; set; } = 20;

    /// <summary>Stops following the document, which may outlive the editor.</summary>
    public void Detach() => _doc.Changed -= OnDocChanged;

    public void ClearSelection() => SetSelection(Array.Empty<string>());

    public void DeleteSelection()
    {
        if (_selection.Count == 0) return;
        var gone = _selection.ToHashSet();
        if (gone.Count == 1)
        {
            _doc.Remove(gone.First());
            return;
        }
        EditItems(items => items.Where(e => !gone.Contains(e.Id)));
    }

    // ── Coordinates ─────────────────────────────────────────────────────────

    /// <summary>Screen pixels per image pixel; the image is contain-fitted into the control.</summary>
    private double ViewScale => Math.Max(1e-6, Math.Min(ActualWidth / _image.PixelWidth, ActualHeight / _image.PixelHeight));

    private WpfPoint ViewOrigin => new(
        (ActualWidth - _image.PixelWidth * ViewScale) / 2,
        (ActualHeight - _image.PixelHeight * ViewScale) / 2);

    /// <summary>Screen pixels per design unit.</summary>
    private double UnitScale => _scale * ViewScale;

    /// <summary>The image's rectangle in design units.</summary>
    private Rect ImageRect => new(_offX, _offY, _image.PixelWidth / _scale, _image.PixelHeight / _scale);

    private WpfPoint ToDesign(WpfPoint s)
    {
        var o = ViewOrigin;
        return new((s.X - o.X) / UnitScale + _offX, (s.Y - o.Y) / UnitScale + _offY);
    }

    private Rect ToScreen(Rect d)
    {
        var o = ViewOrigin;
        double u = UnitScale;
        return new Rect((d.X - _offX) * u + o.X, (d.Y - _offY) * u + o.Y, d.Width * u, d.Height * u);
    }

    private WpfPoint ToScreen(double x, double y)
    {
        var o = ViewOrigin;
        return new((x - _offX) * UnitScale + o.X, (y - _offY) * UnitScale + o.Y);
    }

    // ── Rendering ───────────────────────────────────────────────────────────

    protected override Size MeasureOverride(Size constraint)
    {
        base.MeasureOverride(constraint);
        return new Size(
            double.IsInfinity(constraint.Width) ? _image.PixelWidth : constraint.Width,
            double.IsInfinity(constraint.Height) ? _image.PixelHeight : constraint.Height);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        PositionEditBox();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        int pw = _image.PixelWidth, ph = _image.PixelHeight;
        var o = ViewOrigin;
        double vs = ViewScale;

        // The image and the elements are drawn in image pixels, as the renderer draws them.
        dc.PushTransform(new MatrixTransform(vs, 0, 0, vs, o.X, o.Y));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, pw, ph)));
        dc.DrawImage(_image, new Rect(0, 0, pw, ph));
        foreach (var el in _doc.Items)
        {
            if (_editing is not null && el.Id == _editing.Id) continue;
            Draw(dc, _preview?.GetValueOrDefault(el.Id) ?? el);
        }
        if (_editing is not null) Draw(dc, Blank(_editing));
        if (_draft is not null) Draw(dc, _draft);
        if (_stroke is { Count: > 1 })
            Draw(dc, new StrokeElement("draft", _drawColor, StrokeWidthFor(_tool), _tool == AnnotationTool.Highlighter, _stroke));
        DrawCropShade(dc, pw, ph);
        dc.Pop();
        dc.Pop();

        DrawSelection(dc);
        // Shows where the text goes while the box is still empty.
        if (_editing is not null) dc.DrawRectangle(null, DashedPen(), ToScreen(Box(_editing)));
        if (_drag is { Kind: DragKind.Marquee } m)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 30, 136, 229)), DashedPen(), ToScreen(new Rect(m.Start, m.Current)));
    }

    private void Draw(DrawingContext dc, AnnotationElement el)
    {
        if (el is StrokeElement { Points.Count: < 2 }) return;
        AnnotationRenderer.DrawElement(dc, el, _offX, _offY, _scale, _image.PixelWidth, _image.PixelHeight);
    }

    /// <summary>Dims what lies outside the crop (or the crop being dragged), in image pixels.</summary>
    private void DrawCropShade(DrawingContext dc, int pw, int ph)
    {
        var c = _doc.Crop;
        Rect crop = _cropDraft ?? new Rect(c.X, c.Y, c.Width, c.Height);
        var px = new Rect((crop.X - _offX) * _scale, (crop.Y - _offY) * _scale, crop.Width * _scale, crop.Height * _scale);
        var full = new Rect(0, 0, pw, ph);
        if (_cropDraft is null && px.Contains(full)) return;
        var shade = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(px));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null, shade);
        var edge = new Pen(Brushes.White, 1 / ViewScale) { DashStyle = DashStyles.Dash };
        dc.DrawRectangle(null, edge, px);
    }

    private void DrawSelection(DrawingContext dc)
    {
        var shown = SelectedElements().Select(e => _preview?.GetValueOrDefault(e.Id) ?? e).ToList();
        if (shown.Count == 0) return;
        var pen = DashedPen();
        foreach (var el in shown)
            dc.DrawRectangle(null, pen, ToScreen(Box(el)));
        if (shown.Count > 1) dc.DrawRectangle(null, pen, ToScreen(UnionBox(shown)));

        var fill = new SolidColorBrush(Color.FromRgb(30, 136, 229));
        if (ShowsHandles(shown))
        {
            foreach (var h in HandlePoints(ToScreen(UnionBox(shown))))
                dc.DrawRectangle(Brushes.White, new Pen(fill, 1.5),
                    new Rect(h.X - HandleSize / 2, h.Y - HandleSize / 2, HandleSize, HandleSize));
        }
        if (shown.Count == 1 && TailOf(shown[0]) is { } tip)
            dc.DrawEllipse(fill, new Pen(Brushes.White, 1.5), ToScreen(tip.X, tip.Y), HandleSize / 2 + 1, HandleSize / 2 + 1);
    }

    private static Pen DashedPen() => new(new SolidColorBrush(Color.FromRgb(30, 136, 229)), 1) { DashStyle = DashStyles.Dash };

    // ── Mouse ───────────────────────────────────────────────────────────────

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A press inside the text box belongs to the text box.
        if (_editBox is { IsMouseOver: true }) return;
        e.Handled = true;
        // A press elsewhere ends the typing, and does nothing else.
        if (_editBox is not null)
        {
            CommitTextEdit();
            Focus();
            return;
        }
        Focus();
        var p = ToDesign(e.GetPosition(this));
        _drawStart = p;
        switch (_tool)
        {
            case AnnotationTool.Select:
                BeginSelectDrag(p, e.ClickCount, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                return;
            case AnnotationTool.Text:
                if (HitElement(p) is TextElement existing)
                {
                    BeginTextEdit(existing, isNew: false);
                }
                else
                {
                    double w = AnnotationText.StartWidth(TextSize);
                    var t = new TextElement(NewId(), _drawColor, p.X, p.Y - TextSize / 2, w,
                        AnnotationElementExtensions.MeasureTextHeight(string.Empty, TextSize, w), TextSize);
                    BeginTextEdit(t, isNew: true);
                }
                return;
            case AnnotationTool.Step:
                int n = _doc.NextStep();
                _doc.Add(new StepElement(NewId(), _drawColor, p.X, p.Y, n));
                return;
            case AnnotationTool.Pen:
            case AnnotationTool.Highlighter:
                _stroke = new List<StrokePoint> { new(p.X, p.Y, 0.5) };
                break;
            case AnnotationTool.Crop:
                _cropDraft = new Rect(p, p);
                break;
            default:
                _draft = MakeShape(p, p);
                break;
        }
        CaptureMouse();
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = ToDesign(e.GetPosition(this));
        if (_stroke is not null)
        {
            var last = _stroke[^1];
            if (Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y) >= 1 / UnitScale)
                _stroke.Add(new StrokePoint(p.X, p.Y, 0.5));
        }
        else if (_cropDraft is not null)
        {
            var crop = Rect.Intersect(new Rect(_drawStart, p), ImageRect);
            _cropDraft = crop.IsEmpty ? new Rect(_drawStart, _drawStart) : crop;
        }
        else if (_draft is not null)
        {
            _draft = MakeShape(_drawStart, p);
        }
        else if (_drag is not null)
        {
            _drag = _drag with { Current = p };
            _preview = DragResult(_drag)?.ToDictionary(el => el.Id);
        }
        else
        {
            if (_tool == AnnotationTool.Select) Cursor = CursorAt(p);
            return;
        }
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        FinishGesture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        FinishGesture();
    }

    /// <summary>Ends the press in progress and writes its result into the document.</summary>
    private void FinishGesture()
    {
        var stroke = _stroke;
        var draft = _draft;
        var crop = _cropDraft;
        var drag = _drag;
        _stroke = null;
        _draft = null;
        _cropDraft = null;
        _drag = null;
        _preview = null;
        if (IsMouseCaptured) ReleaseMouseCapture();

        double minDrag = 3 / UnitScale;
        if (stroke is { Count: > 1 })
        {
            _doc.Add(new StrokeElement(NewId(), _drawColor, StrokeWidthFor(_tool), _tool == AnnotationTool.Highlighter, stroke));
        }
        else if (crop is { } c)
        {
            // A click with the crop tool takes the crop off again.
            var next = c.Width < minDrag || c.Height < minDrag ? CropRect.Full : new CropRect(c.X, c.Y, c.Width, c.Height);
            if (next != _doc.Crop) _doc.SetCrop(next);
        }
        else if (draft is CalloutElement or FilledCalloutElement)
        {
            BeginTextEdit(draft, isNew: true);
        }
        else if (draft is not null)
        {
            var b = Box(draft);
            if (Math.Max(b.Width, b.Height) >= minDrag) _doc.Add(draft);
        }
        else if (drag is not null)
        {
            FinishDrag(drag);
        }
        InvalidateVisual();
    }

    private void BeginSelectDrag(WpfPoint p, int clickCount, bool shift)
    {
        double tol = HitSlop / UnitScale;
        var selected = SelectedElements();
        if (selected.Count == 1 && TailOf(selected[0]) is { } tip && (p - tip).Length <= tol + 1 / UnitScale * HandleSize / 2)
        {
            StartDrag(DragKind.CalloutTail, p, selected);
            return;
        }
        if (ShowsHandles(selected))
        {
            var box = UnionBox(selected);
            var handles = HandlePoints(ToScreen(box));
            var screen = ToScreen(p.X, p.Y);
            for (int i = 0; i < handles.Length; i++)
            {
                if ((handles[i] - screen).Length <= HandleSize / 2 + 2)
                {
                    _handle = i;
                    _dragBox = box;
                    StartDrag(DragKind.Handle, p, selected);
                    return;
                }
            }
        }

        var hit = HitElement(p);
        if (hit is null)
        {
            if (!shift) ClearSelection();
            _drag = new DragMode(DragKind.Marquee, p, new List<string>(), new List<AnnotationElement>());
            CaptureMouse();
            return;
        }
        if (shift)
        {
            SetSelection(_selection.Contains(hit.Id) ? _selection.Where(id => id != hit.Id).ToList() : _selection.Append(hit.Id).ToList());
            return;
        }
        if (!_selection.Contains(hit.Id)) SetSelection(new[] { hit.Id });
        if (clickCount == 2 && hit is TextElement or CalloutElement or FilledCalloutElement)
        {
            BeginTextEdit(hit, isNew: false);
            return;
        }
        StartDrag(DragKind.Move, p, SelectedElements());
    }

    private void StartDrag(DragKind kind, WpfPoint p, List<AnnotationElement> elements)
    {
        _drag = new DragMode(kind, p, elements.Select(e => e.Id).ToList(), elements);
        CaptureMouse();
    }

    /// <summary>The dragged elements as the drag leaves them so far; null for a marquee.</summary>
    private List<AnnotationElement>? DragResult(DragMode drag)
    {
        double dx = drag.Current.X - drag.Start.X, dy = drag.Current.Y - drag.Start.Y;
        switch (drag.Kind)
        {
            case DragKind.Move:
                // A lone callout moves its bubble and keeps pointing at the same spot.
                bool keepTip = drag.Originals.Count == 1;
                return drag.Originals.Select(o => o.Moved(dx, dy, keepTip)).ToList();
            case DragKind.Handle:
                var nb = ResizedBox(_dragBox, _handle, drag.Current);
                return drag.Originals.Select(o => o.Resized(
                    _dragBox.X, _dragBox.Y, _dragBox.Width, _dragBox.Height,
                    nb.X, nb.Y, nb.Width, nb.Height)).ToList();
            case DragKind.CalloutTail:
                return drag.Originals.Select(o => o switch
                {
                    CalloutElement c => c with { TailX = drag.Current.X, TailY = drag.Current.Y },
                    FilledCalloutElement f => f with { TailX = drag.Current.X, TailY = drag.Current.Y },
                    _ => o,
                }).ToList();
            default:
                return null;
        }
    }

    private void FinishDrag(DragMode drag)
    {
        if (drag.Kind == DragKind.Marquee)
        {
            var area = new Rect(drag.Start, drag.Current);
            var inside = _doc.Items.Where(e => area.IntersectsWith(Box(e))).Select(e => e.Id);
            SetSelection(_selection.Union(inside).ToList());
            return;
        }
        if ((drag.Current - drag.Start).Length < 1 / UnitScale) return;
        var result = DragResult(drag)!;
        if (drag.Kind == DragKind.Handle)
        {
            // A shrunk bubble grows back to show its whole text.
            result = result.Select(el => el switch
            {
                CalloutElement c => FitCallout(c, c.Text, Box(c).Height),
                FilledCalloutElement f => FitCallout(f, f.Text, Box(f).Height),
                _ => el,
            }).ToList();
        }
        ReplaceAll(result);
    }

    /// <summary>Replaces elements by id as one undo step.</summary>
    private void ReplaceAll(IReadOnlyList<AnnotationElement> updated)
    {
        if (updated.Count == 0) return;
        if (updated.Count == 1)
        {
            _doc.Replace(updated[0]);
            return;
        }
        var byId = updated.ToDictionary(e => e.Id);
        EditItems(items => items.Select(e => byId.GetValueOrDefault(e.Id) ?? e));
    }

    /// <summary>Changes several elements at once, as one undo step and one Changed.</summary>
    private void EditItems(Func<IEnumerable<AnnotationElement>, IEnumerable<AnnotationElement>> edit)
    {
        var state = _doc.CurrentState();
        _doc.Snapshot();
        _doc.LoadFromSnapshot(state with { Items = edit(state.Items).ToList() });
    }

    private Cursor? CursorAt(WpfPoint p)
    {
        var selected = SelectedElements();
        if (selected.Count == 1 && TailOf(selected[0]) is { } tip && (p - tip).Length <= HitSlop / UnitScale)
            return Cursors.Hand;
        if (ShowsHandles(selected))
        {
            var handles = HandlePoints(ToScreen(UnionBox(selected)));
            var screen = ToScreen(p.X, p.Y);
            for (int i = 0; i < handles.Length; i++)
            {
                if ((handles[i] - screen).Length <= HandleSize / 2 + 2)
                    return (i % 4) switch { 0 => Cursors.SizeNWSE, 1 => Cursors.SizeNS, 2 => Cursors.SizeNESW, _ => Cursors.SizeWE };
            }
        }
        return HitElement(p) is null ? null : Cursors.SizeAll;
    }

    // ── Shapes ──────────────────────────────────────────────────────────────

    private double StrokeWidthFor(AnnotationTool tool) => tool == AnnotationTool.Highlighter ? StrokeWidth * 4 : StrokeWidth;

    /// <summary>The element the current drawing tool makes for a drag from <paramref name="a"/> to <paramref name="b"/>.</summary>
    private AnnotationElement? MakeShape(WpfPoint a, WpfPoint b)
    {
        string id = _draft?.Id ?? NewId();
        double w = StrokeWidth;
        return _tool switch
        {
            AnnotationTool.Arrow => new ArrowElement(id, _drawColor, w, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Line => new LineElement(id, _drawColor, w, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Rectangle => new RectElement(id, _drawColor, w, a.X, a.Y, b.X, b.Y),
            AnnotationTool.FilledRect => new FilledRectElement(id, _drawColor, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Ellipse => new EllipseElement(id, _drawColor, w, a.X, a.Y, b.X, b.Y),
            AnnotationTool.FilledEllipse => new FilledEllipseElement(id, _drawColor, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Blur => new BlurElement(id, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Spotlight => new SpotlightElement(id, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Redact => new RedactElement(id, a.X, a.Y, b.X, b.Y),
            AnnotationTool.Callout or AnnotationTool.FilledCallout => MakeCallout(id, a, b),
            _ => null,
        };
    }

    /// <summary>
    /// A callout pointing at <paramref name="tip"/> (where the press began) with its bubble
    /// centred where the drag ends; a mere click puts the bubble above and to the right.
    /// </summary>
    private AnnotationElement MakeCallout(string id, WpfPoint tip, WpfPoint at)
    {
        double w = NewCalloutWidth;
        double h = CalloutText.NeededHeight(string.Empty, w);
        if ((at - tip).Length < 8) at = new WpfPoint(tip.X + 90, tip.Y - 70);
        var img = ImageRect;
        double x1 = Math.Max(img.Left, Math.Min(at.X - w / 2, img.Right - w));
        double y1 = Math.Max(img.Top, Math.Min(at.Y - h / 2, img.Bottom - h));
        return _tool == AnnotationTool.FilledCallout
            ? new FilledCalloutElement(id, _drawColor, StrokeWidth, x1, y1, x1 + w, y1 + h, string.Empty, tip.X, tip.Y)
            : new CalloutElement(id, _drawColor, StrokeWidth, x1, y1, x1 + w, y1 + h, string.Empty, tip.X, tip.Y);
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    // ── Text editing ────────────────────────────────────────────────────────

    private void BeginTextEdit(AnnotationElement el, bool isNew)
    {
        CommitTextEdit();
        _editing = el;
        _editingIsNew = isNew;
        _editStartWidth = el is TextElement t ? t.W : 0;
        var box = new TextBox
        {
            Text = TextOf(el),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            FontFamily = AppFonts.Brand,
            Foreground = new SolidColorBrush(el switch
            {
                FilledCalloutElement => Colors.White,
                CalloutElement => Colors.Black,
                _ => el.DrawColor,
            }),
            CaretBrush = el is FilledCalloutElement ? Brushes.White : Brushes.Black,
        };
        box.TextChanged += (_, _) =>
        {
            if (_editing is null) return;
            _editing = WithText(_editing, box.Text);
            PositionEditBox();
            InvalidateVisual();
        };
        box.LostKeyboardFocus += (_, _) => CommitTextEdit();
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            CommitTextEdit();
            Focus();
        };
        _editBox = box;
        Children.Add(box);
        PositionEditBox();
        InvalidateVisual();
        Dispatcher.InvokeAsync(() =>
        {
            if (_editBox != box) return;
            box.Focus();
            box.CaretIndex = box.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Writes the text being typed into the document and closes the text box.</summary>
    public void CommitTextEdit()
    {
        if (_editBox is null || _editing is null) return;
        // Cleared first: removing the box takes its focus away, which calls back in here.
        var box = _editBox;
        var el = WithText(_editing, box.Text);
        bool isNew = _editingIsNew;
        _editBox = null;
        _editing = null;
        Children.Remove(box);

        bool empty = string.IsNullOrWhiteSpace(box.Text);
        if (isNew)
        {
            // An empty new text is dropped; a new callout stays as a pointer without words.
            if (!(empty && el is TextElement)) _doc.Add(el);
        }
        else if (_doc.GetById(el.Id) is { } original && TextOf(original) != box.Text)
        {
            if (empty && el is TextElement) _doc.Remove(el.Id);
            else _doc.Replace(el);
        }
        InvalidateVisual();
    }

    /// <summary>Places the text box over the text area of the element being typed into.</summary>
    private void PositionEditBox()
    {
        if (_editBox is null || _editing is null) return;
        double u = UnitScale;
        Rect area;
        double fontSize;
        switch (_editing)
        {
            case TextElement t:
                area = new Rect(t.X, t.Y, t.W, t.H);
                fontSize = t.FontSize;
                break;
            default:
                var b = Box(_editing);
                double pad = CalloutText.Padding;
                area = new Rect(b.X + pad, b.Y + pad, Math.Max(1, b.Width - 2 * pad), Math.Max(1, b.Height - 2 * pad));
                fontSize = CalloutText.FontSize;
                break;
        }
        var s = ToScreen(area);
        // The text box keeps about 2 px beside its text, so it sits that much wider.
        SetLeft(_editBox, s.X - 2);
        SetTop(_editBox, s.Y);
        _editBox.Width = s.Width + 4;
        _editBox.FontSize = Math.Max(1, fontSize * u);
    }

    /// <summary>
    /// The element with <paramref name="text"/>: a text box widens from its start width as the
    /// text needs, up to the image's edge, and a callout bubble fits its height to the text.
    /// </summary>
    private AnnotationElement WithText(AnnotationElement el, string text)
    {
        switch (el)
        {
            case TextElement t:
                double maxW = Math.Max(AnnotationText.MinWidth, ImageRect.Right - AnnotationText.EdgeInset - t.X);
                double w = Math.Min(maxW, Math.Max(_editStartWidth,
                    AnnotationElementExtensions.MeasureTextWidth(text, t.FontSize, maxW)));
                return t with { Text = text, W = w, H = AnnotationElementExtensions.MeasureTextHeight(text, t.FontSize, w) };
            case CalloutElement c:
                return FitCallout(c, text, CalloutText.NeededHeight(string.Empty, Box(c).Width));
            case FilledCalloutElement f:
                return FitCallout(f, text, CalloutText.NeededHeight(string.Empty, Box(f).Width));
        }
        return el;
    }

    private static CalloutElement FitCallout(CalloutElement c, string text, double minHeight)
    {
        var r = CalloutText.FitBubble(Box(c), c.TailY, text, minHeight);
        return c with { Text = text, X1 = r.Left, Y1 = r.Top, X2 = r.Right, Y2 = r.Bottom };
    }

    private static FilledCalloutElement FitCallout(FilledCalloutElement f, string text, double minHeight)
    {
        var r = CalloutText.FitBubble(Box(f), f.TailY, text, minHeight);
        return f with { Text = text, X1 = r.Left, Y1 = r.Top, X2 = r.Right, Y2 = r.Bottom };
    }

    /// <summary>The element as drawn under its text box: its shape without the words.</summary>
    private static AnnotationElement Blank(AnnotationElement el) => el switch
    {
        TextElement t => t with { Text = string.Empty },
        CalloutElement c => c with { Text = string.Empty },
        FilledCalloutElement f => f with { Text = string.Empty },
        _ => el,
    };

    private static string TextOf(AnnotationElement el) => el switch
    {
        TextElement t => t.Text,
        CalloutElement c => c.Text,
        FilledCalloutElement f => f.Text,
        _ => string.Empty,
    };

    // ── Selection and hit testing ───────────────────────────────────────────

    private void OnDocChanged()
    {
        // Undo or redo may take away what was selected or being typed into.
        if (_editing is not null && !_editingIsNew && _doc.GetById(_editing.Id) is null)
        {
            var box = _editBox;
            _editBox = null;
            _editing = null;
            if (box is not null) Children.Remove(box);
        }
        if (_selection.RemoveAll(id => _doc.GetById(id) is null) > 0) SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    private void SetSelection(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == _selection.Count && ids.All(_selection.Contains)) return;
        _selection.Clear();
        _selection.AddRange(ids);
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    private List<AnnotationElement> SelectedElements() =>
        _doc.Items.Where(e => _selection.Contains(e.Id)).ToList();

    /// <summary>The topmost element under <paramref name="p"/>.</summary>
    private AnnotationElement? HitElement(WpfPoint p)
    {
        double tol = HitSlop / UnitScale;
        for (int i = _doc.Items.Count - 1; i >= 0; i--)
        {
            if (Hits(_doc.Items[i], p, tol)) return _doc.Items[i];
        }
        return null;
    }

    private static bool Hits(AnnotationElement el, WpfPoint p, double tol)
    {
        switch (el)
        {
            case LineElement l:
                return SegmentDistance(p, l.X1, l.Y1, l.X2, l.Y2) <= tol + l.Width / 2;
            case ArrowElement a:
                return SegmentDistance(p, a.X1, a.Y1, a.X2, a.Y2) <= tol + a.Width / 2;
            case StrokeElement s:
                for (int i = 1; i < s.Points.Count; i++)
                {
                    if (SegmentDistance(p, s.Points[i - 1].X, s.Points[i - 1].Y, s.Points[i].X, s.Points[i].Y) <= tol + s.Width / 2)
                        return true;
                }
                return false;
        }
        var box = Box(el);
        box.Inflate(tol, tol);
        if (box.Contains(p)) return true;
        // A callout is also hit on its tail.
        return TailOf(el) is { } tip && SegmentDistance(p, (box.Left + box.Right) / 2, (box.Top + box.Bottom) / 2, tip.X, tip.Y) <= tol;
    }

    private static double SegmentDistance(WpfPoint p, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double len2 = dx * dx + dy * dy;
        double t = len2 < 1e-9 ? 0 : Math.Clamp(((p.X - x1) * dx + (p.Y - y1) * dy) / len2, 0, 1);
        double cx = x1 + t * dx - p.X, cy = y1 + t * dy - p.Y;
        return Math.Sqrt(cx * cx + cy * cy);
    }

    private static WpfPoint? TailOf(AnnotationElement el) => el switch
    {
        CalloutElement { TailX: { } x, TailY: { } y } => new WpfPoint(x, y),
        FilledCalloutElement { TailX: { } x, TailY: { } y } => new WpfPoint(x, y),
        _ => null,
    };

    private static Rect Box(AnnotationElement el)
    {
        if (el is StrokeElement { Points.Count: 0 }) return Rect.Empty;
        var (x, y, w, h) = el.BoundingBox();
        return new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
    }

    private static Rect UnionBox(IEnumerable<AnnotationElement> els)
    {
        var r = Rect.Empty;
        foreach (var el in els) r.Union(Box(el));
        return r;
    }

    /// <summary>Steps only move, so a selection of steps alone has no resize handles.</summary>
    private static bool ShowsHandles(IReadOnlyCollection<AnnotationElement> els) =>
        els.Count > 0 && !els.All(e => e is StepElement) && !UnionBox(els).IsEmpty;

    private static WpfPoint[] HandlePoints(Rect r)
    {
        double cx = (r.Left + r.Right) / 2, cy = (r.Top + r.Bottom) / 2;
        return new[]
        {
            new WpfPoint(r.Left, r.Top), new WpfPoint(cx, r.Top), new WpfPoint(r.Right, r.Top), new WpfPoint(r.Right, cy),
            new WpfPoint(r.Right, r.Bottom), new WpfPoint(cx, r.Bottom), new WpfPoint(r.Left, r.Bottom), new WpfPoint(r.Left, cy),
        };
    }

    /// <summary>The box as handle <paramref name="handle"/> dragged to <paramref name="p"/> leaves it; it never turns inside out.</summary>
    private static Rect ResizedBox(Rect r, int handle, WpfPoint p)
    {
        const double min = 4;
        double l = r.Left, t = r.Top, right = r.Right, b = r.Bottom;
        if (handle is 0 or 6 or 7) l = Math.Min(p.X, right - min);
        if (handle is 2 or 3 or 4) right = Math.Max(p.X, l + min);
        if (handle is 0 or 1 or 2) t = Math.Min(p.Y, b - min);
        if (handle is 4 or 5 or 6) b = Math.Max(p.Y, t + min);
        return new Rect(l, t, right - l, b - t);
    }
}
