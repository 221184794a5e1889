/*
 * Builds a modal dialog entirely in code that collects one activity's type, title, optional
 * category and HTML description, and hands them back as an ActivityDraft when the user confirms.
 * The constructor fills every field from the line being edited, or uses defaults for a new one. It
 * also wires the title box so Save is enabled only while the title has non-blank text. Save reads
 * the description from a field that the editor updates on every change, not from the editor
 * itself. Callers should read Result only after ShowDialog returns true, because it stays null on
 * cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelbeNor.Dcr;
using MelbeNor.UI.Sop;

namespace MelbeNor.UI.Report;

// A small modal to add or edit one DCR activity: today/planned, title, category
// and a rich-text description. Code-built (no XAML); the editor comes from UI/Sop.
internal sealed class ActivityComposerWindow : Window
{
    private readonly RadioButton _today;
    private readonly RadioButton _planned;
    private readonly TextBox _title;
    private readonly ComboBox? _category;
    private readonly Button _save;
    /// <summary>
    /// Latest editor HTML. It starts from the edited line's description and is overwritten by the
    /// ContentChanged handler, so Save always sees what the user typed.
    /// </summary>
    private string _descriptionHtml;

    // The edited line's category; kept when no category list is shown so an
    // edit never silently clears it.
    private readonly int? _editingCategoryId;

    /// <summary>
    /// Set only by Save. It stays null when the dialog is cancelled or closed.
    /// </summary>
    public ActivityDraft? Result { get; private set; }

    internal ActivityComposerWindow(IReadOnlyList<RefCategory> categories, LocalDcrLine? editing)
    {
        bool isNew = editing is null;
        _descriptionHtml = editing?.Description ?? string.Empty;
        _editingCategoryId = editing?.CategoryId;

        Title = isNew ? "Add activity" : "Edit activity";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.ToolWindow;
        Background = Res("SurfaceBrush", Colors.White);

        var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 8) };
        panel.Children.Add(Label("Type"));
        _today = new RadioButton { Content = "Today", GroupName = "dcrType", Margin = new Thickness(0, 0, 18, 0), FontFamily = AppFonts.Brand, FontSize = 13 };
        _planned = new RadioButton { Content = "Planned", GroupName = "dcrType", FontFamily = AppFonts.Brand, FontSize = 13 };
        // Only an exact "planned" value selects Planned. Null, "today" or any other string falls
        // back to Today, so exactly one of the two buttons starts checked.
        bool plannedCheck = editing?.ActivityType == "planned";
        _today.IsChecked = !plannedCheck;
        _planned.IsChecked = plannedCheck;
        _today.ToolTip = "Work done on site today";
        _planned.ToolTip = "Work planned for the next day";
        var typeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        typeRow.Children.Add(_today);
        typeRow.Children.Add(_planned);
        panel.Children.Add(typeRow);

        panel.Children.Add(Label("Title"));
        _title = new TextBox { Text = editing?.Title ?? string.Empty, FontFamily = AppFonts.Brand, FontSize = 13, Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 12) };
        // Styles come from application resources when they exist; otherwise the control keeps its
        // default look.
        if (Application.Current?.TryFindResource("FxTextBoxStyle") is Style tbStyle) _title.Style = tbStyle;
        AutomationPropertiesName(_title, "Activity title");
        panel.Children.Add(_title);

        // With no categories the combo box is never created and _category stays null, which tells
        // Save to keep _editingCategoryId unchanged.
        if (categories.Count > 0)
        {
            panel.Children.Add(Label("Category"));
            var choices = new List<CategoryChoice> { new(null, "None") };
            choices.AddRange(categories.Select(c => new CategoryChoice(c.Id, c.CompleteName)));
            // If the edited line's category is missing from the list (say id 42 while the list
            // holds 3 and 7), a placeholder is inserted right after None. The combo can then
            // select it, and saving keeps 42.
            if (editing?.CategoryId is int current && choices.All(c => c.Id != current))
                choices.Insert(1, new CategoryChoice(current, "Current category"));
            // SelectedItem falls back to None when nothing matches. For a new activity the null
            // CategoryId matches None's null Id directly.
            _category = new ComboBox
            {
                ItemsSource = choices,
                SelectedItem = choices.FirstOrDefault(c => c.Id == editing?.CategoryId) ?? choices[0],
                FontFamily = AppFonts.Brand,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 12)
            };
            if (Application.Current?.TryFindResource("FxComboBoxStyle") is Style cbStyle) _category.Style = cbStyle;
            AutomationPropertiesName(_category, "Category");
            panel.Children.Add(_category);
        }

        panel.Children.Add(Label("Description"));
        var editor = new InlineRichTextEditorControl
        {
            Html = _descriptionHtml,
            EditorTitle = "Description",
            MinHeight = 120
        };
        // Keeps the field current so Save never has to query the editor.
        editor.ContentChanged += (_, e) => _descriptionHtml = e.Html;
        panel.Children.Add(new Border
        {
            BorderBrush = Res("LineSoftBrush", Color.FromRgb(226, 228, 234)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = editor
        });

        // IsDefault lets Enter trigger Save while the button is enabled.
        _save = new Button
        {
            Content = isNew ? "Add" : "Save",
            IsDefault = true,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 5, 12, 5),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (Application.Current?.TryFindResource("FxButtonPrimaryStyle") is Style saveStyle) _save.Style = saveStyle;
        _save.Click += (_, _) => Save();

        // IsCancel closes the dialog without calling Save, so Result stays null.
        var cancel = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            MinWidth = 80,
            Padding = new Thickness(12, 5, 12, 5),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        if (Application.Current?.TryFindResource("FxButtonStyle") is Style fxStyle) cancel.Style = fxStyle;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(18, 8, 18, 14)
        };
        actions.Children.Add(_save);
        actions.Children.Add(cancel);

        // The action row is added first and docked to the bottom, so it stays pinned while the
        // form scrolls. With SizeToContent and a MaxHeight of 720, the scroll bar appears only
        // when the form outgrows that height.
        var dock = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        dock.Children.Add(actions);
        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        Content = dock;

        _title.TextChanged += (_, _) => UpdateSaveEnabled();
        // Sets the initial button state for a prefilled or empty title before any typing happens.
        UpdateSaveEnabled();
        // Focus is queued at ApplicationIdle after the first render, so the caret is placed at the
        // end of any prefilled title once the window is shown.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            _title.Focus();
            _title.CaretIndex = _title.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void UpdateSaveEnabled() => _save.IsEnabled = !string.IsNullOrWhiteSpace(_title.Text);

    private void Save()
    {
        // Repeats the enable check so a blank or whitespace-only title never produces a draft.
        if (string.IsNullOrWhiteSpace(_title.Text)) return;
        // The type is "planned" only when that button is checked, and "today" otherwise. The title
        // is trimmed. If HtmlFlow.StripTags leaves no text, the description is stored as an empty
        // string rather than as bare markup. Without a combo the original category id is carried
        // over; with one, choosing None yields null.
        Result = new ActivityDraft(
            _planned.IsChecked == true ? "planned" : "today",
            _title.Text.Trim(),
            HtmlFlow.StripTags(_descriptionHtml).Length == 0 ? string.Empty : _descriptionHtml,
            _category is null ? _editingCategoryId : (_category.SelectedItem as CategoryChoice)?.Id);
        DialogResult = true;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontFamily = AppFonts.BrandSemiBold,
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 4),
        Foreground = Res("InkSoftBrush", Color.FromRgb(90, 95, 107))
    };

    private static void AutomationPropertiesName(DependencyObject element, string name)
        => System.Windows.Automation.AutomationProperties.SetName(element, name);

    /// <summary>
    /// Looks up a themed brush and falls back to a solid brush of the given colour when there is no
    /// application or no such resource.
    /// </summary>
    private static Brush Res(string key, Color fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    /// <summary>
    /// ToString supplies the text the combo box shows for each entry, because no item template is
    /// set.
    /// </summary>
    private sealed record CategoryChoice(int? Id, string Name)
    {
        public override string ToString() => Name;
    }
}
