/*
 * View models for a screenshot-and-steps builder, where each screenshot group owns an ordered
 * collection of steps. Computed display properties depend on other state, so the change hooks
 * raise notifications for them by hand. A step keeps plain text and HTML together: SetRichContent
 * writes both, while a direct edit to Text drops the HTML so the rendered content falls back to
 * the wrapped text.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelbeNor.UI.Sop;

internal sealed partial class SopScreenshotVm : ObservableObject
{
    public string ShotId { get; init; } = Guid.NewGuid().ToString();

    public ObservableCollection<SopStepVm> Steps { get; } = [];

    public SopScreenshotVm()
    {
        // StepsLabel and KindLabel are computed from Steps, so only add, remove or replace events
        // refresh them; changing IsNative on a step already in the list raises nothing here.
        Steps.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(StepsLabel));
            OnPropertyChanged(nameof(KindLabel));
        };
    }

    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private bool _isCollapsed;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string? _imagePath;

    public bool IsSection { get; init; }
    public bool HasImage => ImagePath is not null;
    /// <summary>
    /// For example, 1 step gives "1 step" and 0 steps give "0 steps", while a section always shows
    /// "Section".
    /// </summary>
    public string StepsLabel => IsSection ? "Section" : $"{Steps.Count} {(Steps.Count == 1 ? "step" : "steps")}";

    [ObservableProperty]
    private string? _customName;

    [ObservableProperty]
    private bool _isEditingTitle;

    /// <summary>
    /// An empty Steps collection reports "web".
    /// </summary>
    public string KindLabel => Steps.Any(s => s.IsNative) ? "native" : "web";

    /// <summary>
    /// A CustomName that is whitespace only falls back to Label.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(CustomName) ? CustomName : Label;

    partial void OnLabelChanged(string value) => OnPropertyChanged(nameof(DisplayName));

    partial void OnImagePathChanged(string? value) => OnPropertyChanged(nameof(HasImage));

    partial void OnCustomNameChanged(string? value) => OnPropertyChanged(nameof(DisplayName));
}

internal sealed partial class SopStepVm : ObservableObject
{
    public SopStepVm() { }

    [ObservableProperty]
    private int _stepNumber;

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private string _html = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Set only inside SetRichContent, so that OnTextChanged can tell a sync from a user edit.
    /// </summary>
    private bool _syncingFromHtml;

    public string? Trigger { get; set; }

    /// <summary>
    /// Blank or whitespace Html means the content is rebuilt from Text through HtmlFlow.WrapPlain.
    /// </summary>
    public string ContentHtml => !string.IsNullOrWhiteSpace(Html) ? Html : HtmlFlow.WrapPlain(Text);

    /// <summary>
    /// Html is assigned before Text, and the guard stays up during the Text write. Without the
    /// guard, OnTextChanged would clear the HTML that was just set.
    /// </summary>
    internal void SetRichContent(string html, string plain)
    {
        Html = html;
        _syncingFromHtml = true;
        Text = plain;
        _syncingFromHtml = false;
        // Raised explicitly because OnHtmlChanged only fires when Html actually changes.
        OnPropertyChanged(nameof(ContentHtml));
    }

    /// <summary>
    /// A Text change made outside SetRichContent discards any rich HTML.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        if (_syncingFromHtml)
        {
            return;
        }
        Html = string.Empty;
        OnPropertyChanged(nameof(ContentHtml));
    }

    partial void OnHtmlChanged(string value) => OnPropertyChanged(nameof(ContentHtml));

    public bool IsFragile { get; set; }

    public bool IsInModal { get; set; }

    public bool IsNative { get; set; }

    /// <summary>
    /// IsNative is a plain property, so changing it raises no notification for ContextLabel.
    /// </summary>
    public string ContextLabel => IsNative ? "Desktop" : "Browser";

    public int? OdooStepId { get; set; }

    public string Position { get; set; } = "bottom";

    public string ShotId { get; set; } = string.Empty;

    public double MarkerX { get; set; } = 50d;

    public double MarkerY { get; set; } = 50d;

    public string ElementInfo { get; set; } = string.Empty;

    public string StepUrl { get; set; } = string.Empty;

    public string MetaJson { get; set; } = string.Empty;

    public string AppName { get; set; } = string.Empty;

    public string DisplayType { get; set; } = string.Empty;
}
