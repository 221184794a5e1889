using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MelbeNor.Annotation;
using MelbeNor.Network;
using MelbeNor.UI.Annotation;
using MelbeNor.Utilities;
using CaptureMode = MelbeNor.UI.Sop.SopComposerViewModel.CaptureMode;

namespace MelbeNor.UI.Sop;

/// <summary>
/// The composer of one SOP, shown by the SOP page while a SOP is open. Its view model comes from
/// the page (<see cref="Composer"/>); this code handles what the bindings cannot: dragging, the
/// inline editors, the capture menus, the annotation editor and the category and tag pickers.
/// </summary>
public partial class SopComposerView : UserControl
{
    private const string StepFormat = "MelbeNor.SopStep";
    private const string ShotFormat = "MelbeNor.SopShot";

    private readonly HashSet<int> _expandedCategories = new();
    private (Point At, object Item)? _pressed;
    private InsertionLineAdorner? _line;

    public SopComposerView()
    {
        InitializeComponent();
        foreach (var icon in new[] { RX.Draggable, RX.DeleteBin, RX.MarkPen, RX.Refresh, RX.ArrowLeftS, RX.ArrowDownS,
                     RX.ShareForward, RX.Upload2, RX.Save, RX.ImageAdd, RX.CloseFill })
            Resources["Glyph" + icon] = RxGlyphs.Text(icon);
        Resources["GlyphFont"] = new FontFamily(RxGlyphs.FontFamily);
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is SopComposerViewModel old) old.PropertyChanged -= Composer_PropertyChanged;
            if (e.NewValue is SopComposerViewModel now) now.PropertyChanged += Composer_PropertyChanged;
            BuildCategoryRows();
        };
        // A step's read-only text box marks drag events handled; the list still places the drop.
        ShotList.AddHandler(DragOverEvent, new DragEventHandler(ShotList_DragOver), handledEventsToo: true);
        ShotList.AddHandler(DropEvent, new DragEventHandler(ShotList_Drop), handledEventsToo: true);
    }

    /// <summary>The SOP being edited; null while none is open.</summary>
    internal SopComposerViewModel? Composer
    {
        get => DataContext as SopComposerViewModel;
        set => DataContext = value;
    }

    private void Composer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SopComposerViewModel.CategoryCatalog)) BuildCategoryRows();
    }

    /// <summary>A text the user typed (title, summary, address, a card's name) marks the SOP unsaved.</summary>
    private void Edited(object? sender, DataTransferEventArgs e)
    {
        if (Composer is { } vm) vm.HasUnsavedChanges = true;
    }

    // --- Steps: inline rich-text editing --------------------------------------------------------

    private void StepText_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SopStepVm step }) Composer?.BeginEditStep(step);
    }

    private void StepEditor_ContentChanged(object? sender, RichTextChangedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SopStepVm step } || Composer is not { } vm) return;
        step.SetRichContent(e.Html, e.Plain);
        vm.HasUnsavedChanges = true;
    }

    private void StepEditor_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SopStepVm step }) step.IsEditing = false;
    }

    // --- Cards: titles, collapse, images --------------------------------------------------------

    private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement { DataContext: SopScreenshotVm shot })
        {
            Composer?.BeginEditTitle(shot);
            e.Handled = true;
        }
    }

    private void TitleBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is TextBox box)
            Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void TitleBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Escape && sender is FrameworkElement { DataContext: SopScreenshotVm shot })
        {
            shot.IsEditingTitle = false;
            e.Handled = true;
        }
    }

    private void TitleBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SopScreenshotVm shot }) shot.IsEditingTitle = false;
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SopScreenshotVm shot }) shot.IsCollapsed = !shot.IsCollapsed;
    }

    /// <summary>Opens the shot's annotation document in the editor, then draws the annotated image.</summary>
    private async void Annotate_Click(object sender, RoutedEventArgs e)
    {
        if (Composer is not { } vm || sender is not FrameworkElement { DataContext: SopScreenshotVm shot }
            || shot.ImagePath is not { } path) return;
        try
        {
            var doc = await vm.LoadShotDocumentAsync(shot.ShotId);
            var image = SopPersonalDataRedactor.LoadBitmap(await File.ReadAllBytesAsync(path));
            AnnotationEditorWindow.EditSopShot(doc, image, Window.GetWindow(this));
            await vm.FlushShotAsync(shot.ShotId);
            RefreshImage(shot);
        }
        catch (Exception ex)
        {
            vm.StatusMessage = UserFacingError.Describe(ex, "Couldn't annotate the screenshot");
        }
    }

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        if (Composer is not { } vm || sender is not FrameworkElement { DataContext: SopScreenshotVm shot } button) return;
        OpenCaptureMenu(button,
            mode => vm.ReplaceScreenshotFromCaptureAsync(shot, mode),
            () => vm.ReplaceScreenshotCommand.ExecuteAsync(shot),
            blank: null);
    }

    private void AddShot_Click(object sender, RoutedEventArgs e)
    {
        if (Composer is not { } vm) return;
        OpenCaptureMenu(AddShotButton,
            vm.AddScreenshotFromCaptureAsync,
            vm.AddScreenshotFromFileAsync,
            blank: () => vm.AddScreenshotCommand.Execute(null));
    }

    /// <summary>The menu of where a screenshot comes from: a capture, a file, or (when adding) none yet.</summary>
    private void OpenCaptureMenu(FrameworkElement target, Func<CaptureMode, Task> capture, Func<Task> fromFile, Action? blank)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        void Add(string header, Func<Task> run)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await run();
            menu.Items.Add(item);
        }
        Add("Capture a region", () => capture(CaptureMode.Area));
        Add("Capture a screen", () => capture(CaptureMode.Fullscreen));
        Add("Capture a window", () => capture(CaptureMode.Window));
        Add("From a file…", fromFile);
        if (blank is not null)
        {
            menu.Items.Add(new Separator());
            Add("Empty, add one later", () => { blank(); return Task.CompletedTask; });
        }
        menu.IsOpen = true;
    }

    /// <summary>Makes the card read its image again (the file changed under the same path).</summary>
    private static void RefreshImage(SopScreenshotVm shot)
    {
        var path = shot.ImagePath;
        shot.ImagePath = null;
        shot.ImagePath = path;
    }

    // --- Dragging cards and steps ---------------------------------------------------------------

    private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SopStepVm or SopScreenshotVm } handle)
        {
            _pressed = (e.GetPosition(this), handle.DataContext);
            // Captured, so the drag starts even when the pointer leaves the small handle quickly.
            handle.CaptureMouse();
            e.Handled = true;
        }
    }

    private void Handle_MouseMove(object sender, MouseEventArgs e)
    {
        if (_pressed is not { } p || sender is not FrameworkElement source) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _pressed = null;
            source.ReleaseMouseCapture();
            return;
        }
        var now = e.GetPosition(this);
        if (Math.Abs(now.X - p.At.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(now.Y - p.At.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _pressed = null;
        source.ReleaseMouseCapture();
        Composer?.ClearInlineEditors();
        var data = new DataObject(p.Item is SopStepVm ? StepFormat : ShotFormat, p.Item);
        try
        {
            DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
        }
        finally
        {
            _line?.SetY(-1);
        }
    }

    private void ShotList_DragOver(object sender, DragEventArgs e)
    {
        var drop = FindDrop(e);
        e.Effects = drop is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
        Line().SetY(drop?.LineY ?? -1);
        ScrollNearEdge(e);
    }

    private void ShotList_Drop(object sender, DragEventArgs e)
    {
        _line?.SetY(-1);
        FindDrop(e)?.Apply();
        e.Handled = true;
    }

    private sealed record DropSpot(double LineY, Action Apply);

    /// <summary>
    /// Where the dragged item would land under the pointer: a step before the step it is over (or
    /// after it, in that step's lower half), or at the end of the card it is over; a card before
    /// the card it is over (or after it, in its lower half).
    /// </summary>
    private DropSpot? FindDrop(DragEventArgs e)
    {
        if (Composer is not { } vm) return null;
        if (e.Data.GetData(StepFormat) is SopStepVm step)
        {
            var row = Ancestor(e.OriginalSource as DependencyObject, el => el.Tag as string == "StepRow");
            if (row is { DataContext: SopStepVm target } && vm.Screenshots.FirstOrDefault(s => s.Steps.Contains(target)) is { } owner)
            {
                var lower = e.GetPosition(row).Y > row.ActualHeight / 2;
                var index = owner.Steps.IndexOf(target);
                var y = Top(row) + (lower ? row.ActualHeight : 0);
                if (!lower) return new DropSpot(y, () => vm.MoveStepBefore(step, target));
                if (index + 1 < owner.Steps.Count)
                {
                    var next = owner.Steps[index + 1];
                    return new DropSpot(y, () => vm.MoveStepBefore(step, next));
                }
                return new DropSpot(y, () => vm.MoveStepToShotEnd(step, owner));
            }
            if (ShotUnder(e) is { IsSection: false } shot && Container(shot) is { } card)
                return new DropSpot(Top(card) + card.ActualHeight - 12, () => vm.MoveStepToShotEnd(step, shot));
            return null;
        }
        if (e.Data.GetData(ShotFormat) is SopScreenshotVm dragged && ShotUnder(e) is { } over && Container(over) is { } container)
        {
            var lower = e.GetPosition(container).Y > container.ActualHeight / 2;
            var y = Top(container) + (lower ? container.ActualHeight : 0);
            var index = vm.Screenshots.IndexOf(over);
            // Past the last card there is nothing to go before: the card goes to the end.
            var before = lower ? (index + 1 < vm.Screenshots.Count ? vm.Screenshots[index + 1] : null) : over;
            return new DropSpot(y, () => vm.ReorderScreenshot(dragged, before!));
        }
        return null;
    }

    private SopScreenshotVm? ShotUnder(DragEventArgs e) =>
        Ancestor(e.OriginalSource as DependencyObject, el => el.DataContext is SopScreenshotVm)?.DataContext as SopScreenshotVm;

    private FrameworkElement? Container(SopScreenshotVm shot) =>
        ShotList.ItemContainerGenerator.ContainerFromItem(shot) as FrameworkElement;

    private double Top(FrameworkElement element) => element.TranslatePoint(new Point(0, 0), ShotList).Y;

    /// <summary>The nearest element, from <paramref name="node"/> up, that <paramref name="match"/> accepts.</summary>
    private FrameworkElement? Ancestor(DependencyObject? node, Func<FrameworkElement, bool> match)
    {
        for (; node is not null && node != ShotList; node = SopVisualTree.Parent(node))
            if (node is FrameworkElement el && match(el)) return el;
        return null;
    }

    private InsertionLineAdorner Line()
    {
        if (_line is null)
        {
            var brush = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
            _line = new InsertionLineAdorner(ShotList, brush);
            AdornerLayer.GetAdornerLayer(ShotList)?.Add(_line);
        }
        return _line;
    }

    /// <summary>Scrolls the list while a drag hovers near its top or bottom edge.</summary>
    private void ScrollNearEdge(DragEventArgs e)
    {
        const double edge = 40, step = 24;
        var y = e.GetPosition(ShotScroller).Y;
        if (y < edge) ShotScroller.ScrollToVerticalOffset(ShotScroller.VerticalOffset - step);
        else if (y > ShotScroller.ActualHeight - edge) ShotScroller.ScrollToVerticalOffset(ShotScroller.VerticalOffset + step);
    }

    // --- Category picker ------------------------------------------------------------------------

    private void CategoryButton_Click(object sender, RoutedEventArgs e)
    {
        CategorySearch.Text = string.Empty;
        BuildCategoryRows();
        CategoryPopup.IsOpen = true;
        CategorySearch.Focus();
    }

    private void CategorySearch_TextChanged(object sender, TextChangedEventArgs e) => BuildCategoryRows();

    private void BuildCategoryRows() =>
        CategoryRows.ItemsSource = Composer is { } vm
            ? CategoryTreeBuilder.BuildVisibleRows(vm.CategoryCatalog, CategorySearch.Text, _expandedCategories)
            : null;

    /// <summary>A group header opens or closes; any other row (Uncategorized included) is picked.</summary>
    private void CategoryRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Composer is not { } vm || sender is not FrameworkElement { DataContext: CategoryRow row }) return;
        if (row is { HasChildren: true, IsChild: false, Category: { } group })
        {
            if (!_expandedCategories.Remove(group.Id)) _expandedCategories.Add(group.Id);
            BuildCategoryRows();
            return;
        }
        vm.CategoryId = row.Id;
        CategoryPopup.IsOpen = false;
    }

    // --- Tags -----------------------------------------------------------------------------------

    private void TagButton_Click(object sender, RoutedEventArgs e)
    {
        TagNameBox.Text = string.Empty;
        TagPopup.IsOpen = true;
        TagNameBox.Focus();
    }

    private void TagList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Composer is not { } vm || TagList.SelectedItem is not TourTagOption tag) return;
        if (!vm.SelectedTags.Any(t => t.Id == tag.Id)) vm.SelectedTags.Add(tag);
        TagList.SelectedItem = null;
        TagPopup.IsOpen = false;
    }

    private void RemoveTag_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TourTagOption tag }) Composer?.SelectedTags.Remove(tag);
    }

    private void TagNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        CreateTag_Click(sender, e);
    }

    /// <summary>Picks the catalog's tag of that name, or creates it on the server.</summary>
    private async void CreateTag_Click(object sender, RoutedEventArgs e)
    {
        var name = TagNameBox.Text.Trim();
        if (Composer is not { } vm || name.Length == 0) return;
        TagPopup.IsOpen = false;
        var known = vm.TagCatalog.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (known is null) await vm.CreateAndSelectTagAsync(name);
        else if (!vm.SelectedTags.Contains(known)) vm.SelectedTags.Add(known);
    }
}

/// <summary>
/// A shot's image path to a bitmap read into memory, so the file stays free to be replaced. The
/// store keeps the annotated copy in annotated/ beside originals/; it is shown while it is at least
/// as new as the original.
/// </summary>
internal sealed class SopShotImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;
        var annotated = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(path)) ?? "", "annotated", Path.GetFileName(path));
        var shown = File.Exists(annotated) && File.GetLastWriteTimeUtc(annotated) >= File.GetLastWriteTimeUtc(path) ? annotated : path;
        try
        {
            return SopPersonalDataRedactor.LoadBitmap(File.ReadAllBytes(shown));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
