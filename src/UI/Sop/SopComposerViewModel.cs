/*
 * Backs an editor for a procedure made of screenshot cards, section cards and globally numbered
 * steps, and keeps the bound properties and one TourLocalMetadata record (_loadedMeta) in step.
 * LoadNewAsync or LoadExisting runs first; the capture, import, section, autosave, flush and
 * export paths return early while _loadedMeta is null, and only SaveAsync and
 * UploadToCaldafenAsync create it themselves. Edits set HasUnsavedChanges, which starts an 800 ms
 * timer that calls AutosaveAsync to copy fields, shots and steps into the metadata, render each
 * cached annotation document to images and persist the workspace. Annotation documents are cached
 * per shot id in _shotDocs. New images pass through the optional personal-data redactor, and
 * upload and export first finish the pending personal-data checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.Annotation;
using MelbeNor.Capture;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

namespace MelbeNor.UI.Sop;

internal sealed partial class SopComposerViewModel : ObservableObject
{
    private readonly ITourLocalStore _store;
    private readonly IOdooApiClient _api;
    private readonly CaptureEngine _captureEngine;
    private readonly ILogger<SopComposerViewModel> _logger;
    /// <summary>
    /// Optional; it is only handed to TourPushService.PushAsync during upload.
    /// </summary>
    private readonly SopFileSync? _files;
    /// <summary>
    /// Optional; when null, CoverPersonalDataAsync and EnsurePersonalDataCheckedAsync return
    /// without doing anything.
    /// </summary>
    private readonly SopPersonalDataRedactor? _redactor;
    /// <summary>
    /// Raised by CloseAndCleanUpDraft, which both Back and Discard call.
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Fired after a successful Odoo sync. Wired by the host so the Tours page
    /// can invalidate its list cache and switch to a user-facing category.
    /// </summary>
    public event Action<int, string>? TourSavedToOdoo;

    internal SopComposerViewModel(ITourLocalStore store, IOdooApiClient api, CaptureEngine captureEngine, ILogger<SopComposerViewModel> logger,
        SopFileSync? files = null, SopPersonalDataRedactor? redactor = null)
    {
        this._store = store;
        this._api = api;
        this._captureEngine = captureEngine;
        this._logger = logger;
        this._files = files;
        this._redactor = redactor;
        // The generated change hook runs only when the property is assigned, and the field
        // initializer does not assign it, so this call attaches the collection handler to the
        // initial SelectedTags.
        OnSelectedTagsChanged(SelectedTags);
    }

    [ObservableProperty]
    private string _title = "Untitled SOP";

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _url = string.Empty;

    /// <summary>
    /// Derived from CategoryCatalog by OnCategoryIdChanged and again by LoadCategoriesAsync once
    /// the catalog arrives.
    /// </summary>
    [ObservableProperty]
    private string _categoryLabel = string.Empty;

    [ObservableProperty]
    private int? _categoryId;

    /// <summary>
    /// Holds both screenshot and section cards in display order; this order drives RenumberAll,
    /// BuildLocalSteps and the marker numbers drawn in FlushShotAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SopScreenshotVm> _screenshots = new();

    /// <summary>
    /// Every change runs OnSelectedStepChanged, which recomputes the highlight, the preview image
    /// path and the label below.
    /// </summary>
    [ObservableProperty]
    private SopStepVm? _selectedStep;

    [ObservableProperty]
    private string? _selectedShotImagePath;

    [ObservableProperty]
    private string _selectedStepScreenshotLabel = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _tags = new();

    /// <summary>
    /// Filled by LoadTagsAsync and extended by CreateAndSelectTagAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TourTagOption> _tagCatalog = new();

    [ObservableProperty]
    private ObservableCollection<TourTagOption> _selectedTags = new();

    /// <summary>
    /// A tag added or removed is written to the metadata and marks the SOP unsaved, so autosave
    /// stores it. Restoring the saved tags replaces the collection and writes nothing.
    /// </summary>
    partial void OnSelectedTagsChanged(ObservableCollection<TourTagOption> value) =>
        value.CollectionChanged += (_, _) =>
        {
            // Tag changes made before a tour is loaded are not recorded anywhere.
            if (_loadedMeta is null) return;
            // Stored as id and name copies; LoadTagsAsync later restores the selection by matching
            // names only.
            _loadedMeta.Tags = value.Select(t => new TourTag { Id = t.Id, Name = t.Name }).ToList();
            HasUnsavedChanges = true;
        };

    [ObservableProperty]
    private ObservableCollection<TourCategory> _categoryCatalog = new();

    /// <summary>
    /// True for the whole of SaveAsync and of the upload body.
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _isSynced;

    /// <summary>
    /// Drives the autosave timer through OnHasUnsavedChangesChanged.
    /// </summary>
    [ObservableProperty]
    private bool _hasUnsavedChanges;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Filled lazily by LoadShotDocumentAsync; FlushShotAsync only acts on shots present here, so
    /// autosave re-renders just the shots that were opened, covered or preloaded by SaveAsync.
    /// </summary>
    private readonly Dictionary<string, AnnotationDocument> _shotDocs = new();

    // --- Drag / drop -----------------------------------------------------

    /// <summary>Move the SelectedStep to <paramref name="targetShot"/> (used by the left-panel drop target).</summary>
    internal void MoveSelectedStepToShot(SopScreenshotVm targetShot)
    {
        // Section cards hold no steps, so they are not valid drop targets.
        if (SelectedStep is null) return;
        if (targetShot.IsSection) return;
        var step = SelectedStep;
        // The source card is found by scanning every card for the step, since a step holds only a
        // shot id.
        var sourceShot = Screenshots.FirstOrDefault(s => s.Steps.Contains(step));
        // Dropping onto the card the step already belongs to changes nothing.
        if (sourceShot is null || sourceShot == targetShot) return;
        sourceShot.Steps.Remove(step);
        targetShot.Steps.Add(step);
        // The step's ShotId has to match its card: BuildLocalSteps writes it out and LoadExisting
        // groups steps by it on reopen.
        step.ShotId = targetShot.ShotId;
        // Step numbers run across the whole tour, so a move between cards renumbers every step.
        RenumberAll();
        HasUnsavedChanges = true;
        // SelectedStep itself is unchanged, so OnSelectedStepChanged does not run; the preview
        // path and label are updated here by hand.
        SelectedShotImagePath = targetShot.ImagePath;
        SelectedStepScreenshotLabel = $"{targetShot.Label} · {(step.IsNative ? "native" : "web")}";
    }

    /// <summary>Reorder dragged step to sit before <paramref name="target"/>, possibly across screenshots.</summary>
    internal void MoveStepBefore(SopStepVm dragged, SopStepVm target)
    {
        if (ReferenceEquals(dragged, target)) return;
        // Both owning cards are found by scanning before anything is removed.
        var sourceShot = Screenshots.FirstOrDefault(s => s.Steps.Contains(dragged));
        var targetShot = Screenshots.FirstOrDefault(s => s.Steps.Contains(target));
        if (sourceShot is null || targetShot is null) return;

        // Removing first makes the index below refer to the list without the dragged step: with
        // [A,B,C], dragging A before C leaves [B,C], C is at 1, and the result is [B,A,C].
        sourceShot.Steps.Remove(dragged);
        var index = targetShot.Steps.IndexOf(target);
        // Falls back to appending when the target is not found after the removal.
        if (index < 0) targetShot.Steps.Add(dragged);
        else targetShot.Steps.Insert(index, dragged);

        dragged.ShotId = targetShot.ShotId;
        RenumberAll();
        // Selecting the moved step points the preview at its new card.
        SelectedStep = dragged;
        HasUnsavedChanges = true;
    }

    /// <summary>Append a step to the end of <paramref name="targetShot"/>'s step list (used when dropping onto the empty area or an entire screenshot card).</summary>
    internal void MoveStepToShotEnd(SopStepVm dragged, SopScreenshotVm targetShot)
    {
        if (targetShot.IsSection) return;    // cannot drop steps directly into a section header card
        var sourceShot = Screenshots.FirstOrDefault(s => s.Steps.Contains(dragged));
        if (sourceShot is null) return;
        // A step that is already last in this same card is left alone, so nothing is marked
        // unsaved.
        if (ReferenceEquals(sourceShot, targetShot) && targetShot.Steps.LastOrDefault() == dragged) return;
        sourceShot.Steps.Remove(dragged);
        targetShot.Steps.Add(dragged);
        dragged.ShotId = targetShot.ShotId;
        RenumberAll();
        SelectedStep = dragged;
        HasUnsavedChanges = true;
    }

    /// <summary>Reorder screenshots: move <paramref name="dragged"/> before <paramref name="target"/>.</summary>
    internal void ReorderScreenshot(SopScreenshotVm dragged, SopScreenshotVm target)
    {
        // Dropping a card on itself is a no-op.
        if (ReferenceEquals(dragged, target)) return;
        if (!Screenshots.Contains(dragged)) return;
        Screenshots.Remove(dragged);
        // The index is taken after the removal: with [S1,S2,S3], dragging S3 before S1 leaves
        // [S1,S2], S1 is at 0, and the result is [S3,S1,S2].
        var idx = target is null ? Screenshots.Count : Screenshots.IndexOf(target);
        // A target that is no longer in the list sends the card to the end.
        if (idx < 0) idx = Screenshots.Count;
        Screenshots.Insert(idx, dragged);
        // Card order defines step order, so every step is renumbered.
        RenumberAll();
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Silent local-only save. Does NOT upload to Odoo. Used by the autosave timer
    /// after any edit. Uses the same field mapping as SaveAsync so nothing is lost.
    /// </summary>
    private async Task AutosaveAsync()
    {
        // Before a tour is created or loaded there is no record to write into.
        if (_loadedMeta is null)
            return;
        // Cleared before the snapshot below, so the next edit (one made while this save runs
        // included) sets the flag again and restarts the debounce.
        HasUnsavedChanges = false;
        try
        {
            // Same field mapping as the update branch of SaveAsync.
            _loadedMeta.Name = Title;
            _loadedMeta.Summary = Summary;
            _loadedMeta.Description = Description;
            _loadedMeta.Url = Url;
            _loadedMeta.CategoryId = CategoryId;
            // Writes section labels and custom card names into the matching shot records.
            SyncShotsToMeta();
            // Steps are rebuilt in card order, so the stored order, each Index and the per-shot
            // grouping all follow the display.
            _loadedMeta.Steps = BuildLocalSteps();
            _loadedMeta.LastModifiedAt = DateTimeOffset.UtcNow;
            // Marks local changes as not on the server; LoadExisting reads this flag to compute
            // IsSynced.
            _loadedMeta.NeedsSync = true;
            await _store.UpdateMetadataAsync(_loadedMeta.Id, _loadedMeta);

            // Keys are copied first because FlushShotAsync awaits, and LoadShotDocumentAsync can
            // add entries while it waits.
            foreach (var shotId in _shotDocs.Keys.ToList())
                await FlushShotAsync(shotId);

            // Runs after every shot is flushed, so the persisted workspace includes the newly
            // rendered images.
            await _store.PersistWorkspaceToFoxTourAsync(_loadedMeta.Id);

            // Intentionally no StatusMessage mutation during autosave — we don't
            // want the label/categorie bar to flicker while the user types.
        }
        catch (Exception ex)
        {
            // Errors are only logged; the flag cleared above stays cleared, so the next attempt
            // comes with the next edit or an explicit save.
            _logger.LogWarning(ex, "Autosave failed");
        }
    }
    internal async Task LoadNewAsync()
    {
        // Resets every editor field before the new record is created from them.
        Title = "Untitled SOP";
        Summary = string.Empty;
        Description = string.Empty;
        Url = string.Empty;
        Tags = new ObservableCollection<string>();
        Screenshots = new ObservableCollection<SopScreenshotVm>();
        IsSynced = false;
        HasUnsavedChanges = false;
        // Drops the documents cached for whatever tour was open before.
        _shotDocs.Clear();

        // The draft is stored immediately so new shots have a tour id to save their images under.
        var meta = await _store.CreateAsync(new TourExportPayload
        {
            SessionUuid = Guid.NewGuid().ToString(),
            TourName = Title,
            Steps = new List<TourExportStep>()
        });
        _loadedMeta = meta;
        // Back and Discard delete this draft unless HasUnsavedChanges turns true first;
        // AddScreenshot below does not set it, so the starter card keeps the draft untouched.
        _isUntouchedNewDraft = true;

        AddScreenshot();
        // Both catalogs load in the background; their failures are only logged.
        LoadCatalogs();
    }

    /// <summary>
    /// Populates the composer from an existing local tour (for editing a draft
    /// or a tour previously synced to Caldafen).
    /// </summary>
    internal void LoadExisting(TourLocalMetadata meta)
    {
        // An existing tour is never deleted by Back or Discard.
        _isUntouchedNewDraft = false;
        // Assigned before CategoryId so that OnCategoryIdChanged compares against this tour's own
        // value and does not mark the load as an edit.
        _loadedMeta = meta;
        Title = meta.Name;
        Summary = meta.Summary;
        Description = meta.Description;
        Url = meta.Url;
        CategoryId = meta.CategoryId;
        // A tour counts as synced only if it has a server id and no local changes waiting to be
        // sent.
        IsSynced = meta.OdooTourId is not null && !meta.NeedsSync;
        // If the previous tour left the flag set, clearing it also stops the pending autosave
        // timer.
        HasUnsavedChanges = false;
        _shotDocs.Clear();

        var shots = new List<SopScreenshotVm>();
        if (meta.Shots.Count > 0)
        {
            // Only steps that carry a shot id are shown in this branch; within each shot they keep
            // their stored order.
            var stepsByShot = meta.Steps.Where(s => !string.IsNullOrEmpty(s.ShotId))
                                        .GroupBy(s => s.ShotId!)
                                        .ToDictionary(g => g.Key, g => g.ToList());
            // stepCounter numbers steps across all cards, while visibleIndex counts screenshot
            // cards only.
            int stepCounter = 1;
            int visibleIndex = 0;
            foreach (var tourShot in meta.Shots)
            {
                // A section takes the current visibleIndex without advancing it: screenshot,
                // section, screenshot get indices 1, 1 and 2.
                if (tourShot.KindRaw == "section")
                {
                    shots.Add(new SopScreenshotVm
                    {
                        ShotId = tourShot.Id,
                        Index = visibleIndex,
                        Label = tourShot.Label.Length > 0 ? StripHtml(tourShot.Label) : "Section",
                        IsSection = true,
                    });
                    continue;
                }
                visibleIndex++;
                // Each card points at the image the store keeps for this tour and shot id.
                var imagePath = _store.GetShotImagePath(meta.Id, tourShot.Id);
                var shotVm = new SopScreenshotVm
                {
                    ShotId = tourShot.Id,
                    Index = visibleIndex,
                    Label = tourShot.Label.Length > 0 ? StripHtml(tourShot.Label) : $"Screenshot {visibleIndex}",
                    CustomName = tourShot.CustomName,
                    ImagePath = imagePath,
                };
                if (stepsByShot.TryGetValue(tourShot.Id, out var steps))
                {
                    foreach (var ls in steps)
                    {
                        // A step counts as native when its display type says so, or when it names
                        // an app but has no step URL.
                        shotVm.Steps.Add(new SopStepVm
                        {
                            StepNumber = stepCounter++,
                            Text = StripHtml(ls.Content),
                            Html = ls.Content ?? string.Empty,
                            Trigger = ls.Trigger,
                            Position = ls.Position,
                            IsFragile = ls.Fragile,
                            IsInModal = ls.InModal,
                            ShotId = ls.ShotId,
                            IsNative = ls.DisplayType == "native" || (!string.IsNullOrEmpty(ls.AppName) && string.IsNullOrEmpty(ls.StepUrl)),
                            MarkerX = ls.MarkerX,
                            MarkerY = ls.MarkerY,
                            ElementInfo = ls.ElementInfo,
                            StepUrl = ls.StepUrl,
                            MetaJson = ls.MetaJson,
                            AppName = ls.AppName,
                            DisplayType = ls.DisplayType,
                            OdooStepId = ls.OdooStepId,
                        });
                    }
                }
                // Every screenshot card shows at least one step; an empty one gets a placeholder
                // that takes the next global number.
                if (shotVm.Steps.Count == 0)
                {
                    shotVm.Steps.Add(new SopStepVm { StepNumber = stepCounter++, Text = "Describe this action", ShotId = tourShot.Id });
                }
                shots.Add(shotVm);
            }
        }
        else if (meta.Steps.Count > 0)
        {
            var first = new SopScreenshotVm { Index = 1, Label = "Screenshot 1" };
            // The card becomes the steps' shot, so it can take a screenshot and the steps stay with
            // it when saved, reopened and uploaded.
            meta.Shots.Add(new TourShot { Id = first.ShotId });
            int stepCounter = 1;
            foreach (var ls in meta.Steps)
            {
                first.Steps.Add(new SopStepVm
                {
                    StepNumber = stepCounter++,
                    Text = StripHtml(ls.Content),
                    Html = ls.Content ?? string.Empty,
                    Position = ls.Position,
                    ShotId = first.ShotId,
                    Trigger = ls.Trigger,
                    IsFragile = ls.Fragile,
                    IsInModal = ls.InModal,
                    MarkerX = ls.MarkerX,
                    MarkerY = ls.MarkerY,
                    ElementInfo = ls.ElementInfo,
                    StepUrl = ls.StepUrl,
                    MetaJson = ls.MetaJson,
                    AppName = ls.AppName,
                    DisplayType = ls.DisplayType,
                    OdooStepId = ls.OdooStepId,
                });
            }
            shots.Add(first);
        }

        // The collection is replaced as a whole, so bindings pick up the new list in one change.
        Screenshots = new ObservableCollection<SopScreenshotVm>(shots);
        if (Screenshots.Any())
            SelectedStep = Screenshots[0].Steps.FirstOrDefault();
        LoadCatalogs();
    }

    /// <summary>
    /// Both loads are fire-and-forget and run side by side; each catches and logs its own errors.
    /// </summary>
    private void LoadCatalogs() { _ = LoadTagsAsync(); _ = LoadCategoriesAsync(); }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var list = await _api.ListTourCategoriesAsync();
            CategoryCatalog = new ObservableCollection<TourCategory>(list);
            // OnCategoryIdChanged may have run against an empty catalog, so the label is resolved
            // again here; with no match, the current label is kept.
            CategoryLabel = CategoryCatalog.FirstOrDefault(c => c.Id == CategoryId)?.Name ?? CategoryLabel;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load category catalog");
        }
    }

    internal async Task<AnnotationDocument> LoadShotDocumentAsync(string shotId)
    {
        // Returns the cached document, so each shot has one document and one Changed handler.
        if (_shotDocs.TryGetValue(shotId, out var existing)) return existing;
        var doc = new AnnotationDocument();
        if (_loadedMeta is not null)
        {
            // Restores annotations saved earlier; with no stored state or an unreadable snapshot
            // the document stays empty.
            var json = await _store.LoadAnnotationStateAsync(_loadedMeta.Id, shotId);
            if (json is not null)
            {
                var snap = MelbeNor.Annotation.SelvafenSerializer.DeserializeFromJson(json);
                if (snap is not null) doc.LoadFromSnapshot(snap);
            }
        }
        // Any annotation edit marks the composer unsaved and so schedules an autosave.
        doc.Changed += () => HasUnsavedChanges = true;
        _shotDocs[shotId] = doc;
        return doc;
    }

    /// <summary>
    /// Never loads; returns null for a shot whose document has not been opened or created yet.
    /// </summary>
    internal AnnotationDocument? GetShotDocument(string shotId) =>
        _shotDocs.GetValueOrDefault(shotId);

    private static string StripHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        // Removes anything between angle brackets and trims: "<b>Click</b> Save" becomes "Click
        // Save". Entities are not decoded.
        return Regex.Replace(html, "<[^>]+>", string.Empty).Trim();
    }

    private static System.Windows.Media.Color ParseHexColor(string hex)
    {
        try
        {
            // Accepts the forms WPF's ColorConverter understands, such as "#RRGGBB"; a null,
            // invalid or non-color value falls back to the fixed color below.
            var c = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (c is System.Windows.Media.Color mc) return mc;
        }
        catch { /* fall through */ }
        return System.Windows.Media.Color.FromRgb(253, 87, 29);   // brand fallback
    }

    internal async Task FlushShotAsync(string shotId)
    {
        // Only shots with a cached document are rendered and stored.
        if (!_shotDocs.TryGetValue(shotId, out var doc)) return;
        if (_loadedMeta is null) return;
        // A shot that no longer has a metadata record, for example after deletion, is skipped.
        var shot = _loadedMeta.Shots.FirstOrDefault(s => s.Id == shotId);
        if (shot is null) return;
        // Without an image only the annotation state at the end is written.
        var imagePath = _store.GetShotImagePath(_loadedMeta.Id, shotId);
        if (imagePath is not null)
        {
            // The bytes are read fully first; OnLoad decodes during EndInit, so disposing the
            // stream afterwards is fine, and Freeze lets the bitmap be used off its creating
            // thread.
            var bytes = await System.IO.File.ReadAllBytesAsync(imagePath);
            using var ms = new MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            var baseImage = (BitmapSource)bi;

            // 1. Live image (annotations only, markers hidden).
            var renderer = new AnnotationRenderer();
            // The plain annotated render is stored even when the shot has no steps.
            var annotatedPng = renderer.Render(baseImage, doc);
            if (annotatedPng is not null)
                await _store.SaveAnnotatedAsync(_loadedMeta.Id, shotId, annotatedPng);

            // 2. Report image (annotations + numbered markers on top).
            var stepsInShot = _loadedMeta.Steps.Where(s => s.ShotId == shotId).ToList();
            if (stepsInShot.Count > 0)
            {
                // Find the global numbering offset (step index in the whole tour list).
                int offset = 0;
                // Counts the steps before this shot's first step. With shot ids [A,A,B,B,B], shot
                // B gets offset 2 and markers 3, 4 and 5; this relies on BuildLocalSteps keeping
                // each shot's steps contiguous.
                foreach (var s in _loadedMeta.Steps)
                {
                    if (s.ShotId == shotId) break;
                    offset++;
                }
                var markers = new List<(int n, double x, double y)>();
                int running = offset + 1;
                foreach (var s in stepsInShot)
                    markers.Add((running++, s.MarkerX, s.MarkerY));
                var color = ParseHexColor(shot.MarkerColorHex);
                // The marker radius is truncated to whole pixels.
                var reportPng = renderer.Render(baseImage, doc, markers, (int)shot.MarkerRadius, color);
                if (reportPng is not null)
                    await _store.SaveReportImageAsync(_loadedMeta.Id, shotId, reportPng);
            }
        }
        // Annotation state is saved whether or not an image exists, and LoadShotDocumentAsync
        // reads it back.
        var json = MelbeNor.Annotation.SelvafenSerializer.SerializeToJson(doc);
        await _store.SaveAnnotationStateAsync(_loadedMeta.Id, shotId, json);
    }

    private async Task LoadTagsAsync()
    {
        try
        {
            var catalog = await _api.ListTourTagsAsync();
            TagCatalog = new ObservableCollection<TourTagOption>(catalog);

            // Restore selection from meta
            var nameTags = _loadedMeta?.Tags;
            if (nameTags is not null && nameTags.Count > 0)
            {
                // Saved tags are matched to catalog entries by name; names the catalog no longer
                // has are dropped from the selection.
                var selected = nameTags.Select(t => catalog.FirstOrDefault(c => c.Name == t.Name))
                                       .Where(t => t is not null)
                                       .Select(t => t!)
                                       .ToList();
                // Replacing the collection runs OnSelectedTagsChanged to attach the handler, but
                // raises no CollectionChanged, so the metadata is not rewritten and nothing is
                // marked unsaved.
                SelectedTags = new ObservableCollection<TourTagOption>(selected);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load tag catalog");
        }
    }

    internal async Task CreateAndSelectTagAsync(string name)
    {
        try
        {
            var created = await _api.CreateTourTagAsync(name);
            TagCatalog.Add(created);
            // Adding to SelectedTags fires its handler, which writes the tags to the metadata and
            // marks the composer unsaved.
            SelectedTags.Add(created);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create tag {Name}", name);
        }
    }

    [RelayCommand]
    public void AddScreenshot()
    {
        // Index and label count every card, sections included.
        var shot = new SopScreenshotVm { Index = Screenshots.Count + 1, Label = $"Screenshot {Screenshots.Count + 1}" };
        shot.Steps.Add(new SopStepVm { StepNumber = 1, Text = "Describe this action", ShotId = shot.ShotId });
        // The shot record is added so that SyncShotsToMeta and FlushShotAsync can find it; nothing
        // is marked unsaved here.
        _loadedMeta?.Shots.Add(new TourShot { Id = shot.ShotId });
        Screenshots.Add(shot);
        // Selecting the placeholder step shows the new card in the preview.
        SelectedStep = shot.Steps[0];
    }

    internal enum CaptureMode { Fullscreen, Area, Window }

    internal async Task AddScreenshotFromCaptureAsync(CaptureMode mode)
    {
        if (_loadedMeta is null) return;
        CaptureResult? captured = null;
        try
        {
            // The main window is hidden so that it does not appear in the capture.
            await MainWindowOutOfCapture.HideAsync();
            switch (mode)
            {
                case CaptureMode.Area:
                    // Pickers are windows, so they are opened on the UI dispatcher.
                    captured = await Application.Current.Dispatcher.InvokeAsync(() => RegionSelectorWindow.PickForCaptureWithImage());
                    break;
                case CaptureMode.Fullscreen:
                    var monitor = await Application.Current.Dispatcher.InvokeAsync(() => MonitorPickerWindow.Pick("Select the monitor to capture"));
                    // A cancelled pick leaves without a card; the finally block still restores the
                    // window.
                    if (monitor is null) return;
                    await Task.Delay(180);
                    captured = await _captureEngine.CaptureMonitorAsync(monitor);
                    break;
                case CaptureMode.Window:
                    var win = await Application.Current.Dispatcher.InvokeAsync(() => WindowPickerWindow.Pick("Select the window to capture"));
                    if (win is null) return;
                    await Task.Delay(80);
                    captured = await _captureEngine.CaptureWindowAsync(win.Hwnd, win.Title);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Capture failures are logged and no card is added.
            _logger.LogError(ex, "SOP add screenshot capture failed");
            return;
        }
        finally
        {
            // Runs on every path, early returns and errors included.
            MainWindowOutOfCapture.Restore();
        }
        if (captured is null) return;

        // Captures are encoded to PNG before they are stored as the shot's original image.
        await InsertNewShotAsync(EncodePng(captured.Image));
    }

    internal async Task AddScreenshotFromFileAsync()
    {
        if (_loadedMeta is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import screenshot",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        // A cancelled dialog imports nothing.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(dlg.FileName);
            // The file's bytes are stored as read, without re-encoding.
            await InsertNewShotAsync(bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SOP import screenshot failed");
        }
    }

    private async Task InsertNewShotAsync(byte[] pngBytes)
    {
        if (_loadedMeta is null) return;
        var shot = new SopScreenshotVm { Index = Screenshots.Count + 1, Label = $"Screenshot {Screenshots.Count + 1}" };
        shot.Steps.Add(new SopStepVm { StepNumber = 1, Text = "Describe this action", ShotId = shot.ShotId });

        var shotMeta = new TourShot { Id = shot.ShotId };
        // The shot record exists before the image is saved so that the flags below can be set on
        // it.
        _loadedMeta.Shots.Add(shotMeta);

        // The image is stored under the tour id and the shot id.
        await _store.SaveOriginalByShotIdAsync(_loadedMeta.Id, shot.ShotId, pngBytes);
        shot.ImagePath = _store.GetShotImagePath(_loadedMeta.Id, shot.ShotId);
        shotMeta.HasOriginal = true;
        shotMeta.IsDirtyScreenshot = true;
        // Redaction runs before the card is shown, so its document already holds the covers when
        // the card first appears.
        await CoverPersonalDataAsync(shotMeta, pngBytes);

        Screenshots.Add(shot);
        SelectedStep = shot.Steps[0];
        // Starts the autosave that renders the covered image.
        HasUnsavedChanges = true;
    }

    internal async Task ReplaceScreenshotFromCaptureAsync(SopScreenshotVm shot, CaptureMode mode)
    {
        if (_loadedMeta is null) return;
        CaptureResult? captured = null;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            switch (mode)
            {
                case CaptureMode.Area:
                    captured = await Application.Current.Dispatcher.InvokeAsync(() => RegionSelectorWindow.PickForCaptureWithImage());
                    break;
                case CaptureMode.Fullscreen:
                    var monitor = await Application.Current.Dispatcher.InvokeAsync(() => MonitorPickerWindow.Pick("Select the monitor to capture"));
                    if (monitor is null) return;
                    await Task.Delay(180);
                    captured = await _captureEngine.CaptureMonitorAsync(monitor);
                    break;
                case CaptureMode.Window:
                    var win = await Application.Current.Dispatcher.InvokeAsync(() => WindowPickerWindow.Pick("Select the window to capture"));
                    if (win is null) return;
                    await Task.Delay(80);
                    captured = await _captureEngine.CaptureWindowAsync(win.Hwnd, win.Title);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SOP replace screenshot capture failed");
            return;
        }
        finally
        {
            MainWindowOutOfCapture.Restore();
        }
        if (captured is null) return;
        // Same capture flow as AddScreenshotFromCaptureAsync, but the image goes into an existing
        // card.
        await ReplaceShotImageAsync(shot, EncodePng(captured.Image));
    }

    private async Task ReplaceShotImageAsync(SopScreenshotVm shot, byte[] pngBytes)
    {
        if (_loadedMeta is null) return;
        var shotMeta = _loadedMeta.Shots.FirstOrDefault(s => s.Id == shot.ShotId);
        // A card without a metadata record is left unchanged.
        if (shotMeta is null) return;
        await _store.SaveOriginalByShotIdAsync(_loadedMeta.Id, shot.ShotId, pngBytes);
        // The path stays the same for a shot, so it is cleared and set again to make the change
        // visible to bindings of ImagePath.
        shot.ImagePath = null;
        shot.ImagePath = _store.GetShotImagePath(_loadedMeta.Id, shot.ShotId);
        shotMeta.HasOriginal = true;
        shotMeta.IsDirtyScreenshot = true;
        // The new image is checked again even if the old one had been checked.
        await CoverPersonalDataAsync(shotMeta, pngBytes);
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Covers the personal data found on a shot's new image in the shot's document; autosave then
    /// draws the covered image. When recognition fails the shot is marked as waiting for the
    /// check, which keeps it from being uploaded or exported until a later pass checks it.
    /// </summary>
    private async Task CoverPersonalDataAsync(TourShot shotMeta, byte[] pngBytes)
    {
        // With no redactor the shot's check flags are left as they are.
        if (_redactor is null) return;
        // This also caches the document in _shotDocs, so the next autosave renders the covers.
        var doc = await LoadShotDocumentAsync(shotMeta.Id);
        try
        {
            // A null count is kept as is; the flag below uses it.
            var count = await _redactor.ApplyAsync(SopPersonalDataRedactor.LoadBitmap(pngBytes), doc);
            shotMeta.AutoHiddenCount = count;
            shotMeta.PersonalDataCheckPending = false;
            // No count while the check is on means no text-recognition language is installed.
            shotMeta.PersonalDataNotChecked = count is null && _redactor.IsActive;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message.
            _logger.LogWarning("Personal-data check failed for a SOP screenshot: {Type}", ex.GetType().Name);
            shotMeta.AutoHiddenCount = null;
            // The pending flag makes EnsurePersonalDataCheckedAsync check this shot again before
            // upload or export.
            shotMeta.PersonalDataCheckPending = true;
        }
    }

    /// <summary>
    /// Stores the composer (a card that is only in memory included), then runs the personal-data
    /// check on the shots still waiting for it and takes over the metadata it saved, so the next
    /// autosave does not put the waiting marks back. The checked shots' cached documents are
    /// dropped: the check rewrote their annotations.
    /// </summary>
    private async Task EnsurePersonalDataCheckedAsync()
    {
        if (_loadedMeta is null || _redactor is null) return;
        // Stores the latest edits first so that the check works from current data.
        await AutosaveAsync();
        // Collected before the check runs, because the check clears these flags.
        var waiting = _loadedMeta.Shots.Where(s => s.PersonalDataCheckPending || s.PersonalDataNotChecked)
                                       .Select(s => s.Id).ToList();
        var checkedMeta = await _redactor.EnsureCheckedAsync(_store, _loadedMeta.Id);
        // A null result means there is no metadata to take over, and the cached documents stay.
        if (checkedMeta is null) return;
        _loadedMeta = checkedMeta;
        // Those documents are reloaded from the store the next time they are needed.
        foreach (var id in waiting) _shotDocs.Remove(id);
    }

    private static byte[] EncodePng(BitmapSource src)
    {
        // Encodes the bitmap as a single PNG frame.
        var frame = BitmapFrame.Create(src);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    [RelayCommand]
    public void AddSection()
    {
        if (_loadedMeta is null) return;
        // Sections get a shot record of kind "section"; they never hold steps.
        var sectionVm = new SopScreenshotVm { Index = Screenshots.Count + 1, Label = "New section", IsSection = true };
        _loadedMeta.Shots.Add(new TourShot { Id = sectionVm.ShotId, KindRaw = "section", Label = "New section" });
        Screenshots.Add(sectionVm);
        HasUnsavedChanges = true;
    }

    [RelayCommand]
    public void AddStep(SopScreenshotVm shot)
    {
        // Numbered within this card only, until some other action calls RenumberAll.
        var step = new SopStepVm { StepNumber = shot.Steps.Count + 1, Text = "New step — describe the action", ShotId = shot.ShotId };
        shot.Steps.Add(step);
        SelectedStep = step;
    }

    [RelayCommand]
    public void DeleteStep(SopStepVm step)
    {
        // Nothing changes unless the user confirms.
        var confirm = MessageBox.Show("Delete this step? This cannot be undone.", "Delete step", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;
        foreach (var shot in Screenshots)
        {
            // Remove returns true only for the card that owns the step, so the loop stops at that
            // card.
            if (shot.Steps.Remove(step))
            {
                RenumberAll();
                HasUnsavedChanges = true;
                if (SelectedStep == step)
                {
                    // Selection falls back to the first step of any card, or null if no step is
                    // left.
                    SelectedStep = Screenshots.SelectMany(s => s.Steps).FirstOrDefault();
                }
                break;
            }
        }
    }

    [RelayCommand]
    public void DeleteScreenshot(SopScreenshotVm shot)
    {
        if (shot is null || !Screenshots.Contains(shot)) return;
        var confirm = MessageBox.Show(
            shot.IsSection
                ? $"Delete section \"{shot.Label}\"? This cannot be undone."
                : $"Delete \"{shot.Label}\" and its {shot.Steps.Count} step(s)? This cannot be undone.",
            "Delete screenshot",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK) return;

        // Checked before removal, while the card still holds its steps.
        var wasSelected = SelectedStep is not null && shot.Steps.Contains(SelectedStep);
        Screenshots.Remove(shot);
        // Removing the record keeps the card out of later saves and flushes.
        _loadedMeta?.Shots.RemoveAll(s => s.Id == shot.ShotId);
        // Drops the cached document so that autosave does not flush a deleted shot.
        _shotDocs.Remove(shot.ShotId);
        RenumberAll();
        HasUnsavedChanges = true;
        if (wasSelected)
        {
            SelectedStep = Screenshots.SelectMany(s => s.Steps).FirstOrDefault();
        }
    }

    [RelayCommand]
    public void Back()
    {
        // Back and Discard behave the same way.
        CloseAndCleanUpDraft();
    }

    [RelayCommand]
    public void Discard()
    {
        CloseAndCleanUpDraft();
    }

    /// <summary>
    /// Deletes the local draft if the user never edited it, then asks the host
    /// to close the SOP editor. Prevents a stream of obsolete empty drafts
    /// piling up in the storage folder every time the user clicks NEW and
    /// immediately goes back.
    /// </summary>
    private void CloseAndCleanUpDraft()
    {
        // Deletion is fire-and-forget; the editor closes without waiting for it.
        if (_isUntouchedNewDraft && _loadedMeta is not null)
            _ = _store.DeleteAsync(_loadedMeta.Id);
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Tracks whether the meta was created automatically when the user clicked
    /// "New" but never actually modified anything. Back/Discard delete the
    /// draft in that case so we don't accumulate empty drafts.
    /// </summary>
    private bool _isUntouchedNewDraft;

    [RelayCommand]
    public async Task SaveAsync()
    {
        IsSaving = true;
        try
        {
            // Without a record, one is created from the step payloads; that payload holds no shots
            // or markers.
            if (_loadedMeta is null)
            {
                var payload = new TourExportPayload
                {
                    SessionUuid = Guid.NewGuid().ToString(),
                    TourName = Title,
                    Steps = BuildStepPayloads(),
                };
                _loadedMeta = await _store.CreateAsync(payload);
            }
            else
            {
                // Same field mapping as AutosaveAsync.
                _loadedMeta.Name = Title;
                _loadedMeta.Summary = Summary;
                _loadedMeta.Description = Description;
                _loadedMeta.Url = Url;
                _loadedMeta.CategoryId = CategoryId;
                SyncShotsToMeta();
                _loadedMeta.Steps = BuildLocalSteps();
                _loadedMeta.LastModifiedAt = DateTimeOffset.UtcNow;
                _loadedMeta.NeedsSync = true;
                await _store.UpdateMetadataAsync(_loadedMeta.Id, _loadedMeta);
            }

            // Loads every screenshot's document so that all shots are re-rendered, not only those
            // opened in this session.
            foreach (var shot in _loadedMeta.Shots)
                if (shot.KindRaw != "section")
                    await LoadShotDocumentAsync(shot.Id);

            foreach (var shotId in _shotDocs.Keys.ToList())
                await FlushShotAsync(shotId);

            // Runs after all shots are flushed.
            await _store.PersistWorkspaceToFoxTourAsync(_loadedMeta.Id);

            // Clearing the flag also stops the autosave timer.
            HasUnsavedChanges = false;
            // A local save leaves changes that are not yet on the server.
            IsSynced = false;
            StatusMessage = "SOP saved locally";

            (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<MelbeNor.UI.Main.MainWindow>()?.ShowToast("SOP saved successfully", 2200, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SOP save failed");
            // The message is also shown in the toast below.
            StatusMessage = UserFacingError.Describe(ex, "Couldn't save the SOP");

            (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<MelbeNor.UI.Main.MainWindow>()?.ShowToast(StatusMessage, 4500, false);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public async Task UploadToCaldafenAsync()
    {
        // With no record there is nothing to upload, so a local save runs first; if it fails,
        // _loadedMeta is still null and the upload stops.
        if (_loadedMeta is null)
        {
            // Local save first so we have an artifact to upload.
            await SaveAsync();
            if (_loadedMeta is null) return;
        }

        IsSaving = true;
        try
        {
            // This also autosaves, but only when a redactor was given.
            await EnsurePersonalDataCheckedAsync();
            var (result, _) = await TourPushService.PushAsync(
                _api, _store, _loadedMeta.Id, _loadedMeta.OdooTourId, false, files: _files);
            // An answer without a tour id saved nothing on the server.
            if (result.TourId <= 0)
                throw new InvalidOperationException(result.Message ?? "The server did not save the SOP.");
            // Records the server tour id in the local store.
            await _store.MarkUploadedAsync(_loadedMeta.Id, result.TourId);
            // Reloads the record the store just changed; if loading returns null, the old object
            // is kept.
            _loadedMeta = await _store.LoadMetadataAsync(_loadedMeta.Id) ?? _loadedMeta;
            IsSynced = true;
            // An inactive result means the server saved the tour without publishing it.
            StatusMessage = result.Active
                    ? "Synced to Caldafen"
                    : "Synced to Caldafen — pending manager review before it goes live";

            (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<MelbeNor.UI.Main.MainWindow>()?.ShowToast(StatusMessage, result.Active ? 2200 : 4000, result.Active);

            // Lets the host refresh with the server id and the current title.
            TourSavedToOdoo?.Invoke(result.TourId, Title);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SOP upload failed");
            // Timeouts are detected by type; a timed-out HTTP call usually surfaces as
            // TaskCanceledException.
            var timedOut = ex is TaskCanceledException or TimeoutException;
            StatusMessage = timedOut
                ? "Upload timed out — check your connection and try again"
                : UserFacingError.Describe(ex, "Couldn't upload the SOP");

            (Application.Current as MelbeNor.App.CaldafenApp)?.GetRequiredService<MelbeNor.UI.Main.MainWindow>()?.ShowToast(StatusMessage, 4500, false);
        }
        finally
        {
            IsSaving = false;
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Blank names become "Tour".
        if (string.IsNullOrWhiteSpace(name)) return "Tour";
        var invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes '-': on Windows, "Q3: Report?"
        // becomes "Q3- Report-".
        var cleaned = new string(name.Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '-' : ch).ToArray());
        // Leading and trailing spaces and dots are removed; if nothing is left, "Tour" is used.
        cleaned = cleaned.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(cleaned) ? "Tour" : cleaned;
    }

    [RelayCommand]
    public async Task ExportFoxTourAsync()
    {
        // Export needs a stored tour.
        if (_loadedMeta is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export .foxtour",
            Filter = "Caldafen Tour (*.foxtour)|*.foxtour",
            FileName = SanitizeFileName(_loadedMeta.Name),
            DefaultExt = ".foxtour",
            AddExtension = true,
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Pending personal-data checks run before the file is written.
            await EnsurePersonalDataCheckedAsync();
            await _store.ExportAsFoxTourAsync(_loadedMeta.Id, dlg.FileName);
            StatusMessage = $"Exported to {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export .foxtour failed");
            StatusMessage = UserFacingError.Describe(ex, "Couldn't export the SOP");
        }
    }

    [RelayCommand]
    public async Task ImportScreenshotFromFileAsync(SopScreenshotVm shot)
    {
        if (_loadedMeta is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import screenshot",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(dlg.FileName);
            // Replaces the image of an existing card.
            await ReplaceShotImageAsync(shot, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Import screenshot failed");
        }
    }

    [RelayCommand]
    public Task ReplaceScreenshotAsync(SopScreenshotVm shot)
    {
        // Replacing through this command uses the same file-import flow.
        return ImportScreenshotFromFileAsync(shot);
    }

    private void RenumberAll()
    {
        // One counter runs across all cards; sections add nothing because they hold no steps. Two
        // steps, a section, then one step gives 1, 2 and 3.
        var counter = 1;
        foreach (var shot in Screenshots)
        {
            foreach (var step in shot.Steps)
            {
                step.StepNumber = counter++;
            }
        }
    }

    private void SyncShotsToMeta()
    {
        if (_loadedMeta is null) return;
        foreach (var vm in Screenshots)
        {
            // Cards without a metadata record are skipped.
            var meta = _loadedMeta.Shots.FirstOrDefault(s => s.Id == vm.ShotId);
            if (meta is null) continue;
            // Sections store their label; screenshot cards store only a custom name, with a blank
            // name saved as null.
            if (vm.IsSection)
                meta.Label = vm.Label;
            else
                meta.CustomName = string.IsNullOrWhiteSpace(vm.CustomName) ? null : vm.CustomName;
        }
    }

    internal void BeginEditStep(SopStepVm step)
    {
        // Only one inline editor is open at a time.
        ClearInlineEditors();
        SelectedStep = step;
        step.IsEditing = true;
    }

    internal void BeginEditTitle(SopScreenshotVm shot)
    {
        // Closes every other inline editor first.
        ClearInlineEditors();
        shot.IsEditingTitle = true;
    }

    internal void ClearInlineEditors()
    {
        foreach (var shot in Screenshots)
        {
            shot.IsEditingTitle = false;
            foreach (var step in shot.Steps) step.IsEditing = false;
        }
    }

    partial void OnCategoryIdChanged(int? value)
    {
        // Empty while the catalog has not loaded; LoadCategoriesAsync fills it in later.
        CategoryLabel = CategoryCatalog.FirstOrDefault(c => c.Id == value)?.Name ?? string.Empty;
        // Compared with the stored value so that loading a tour does not count as an edit.
        if (_loadedMeta is not null && value != _loadedMeta.CategoryId)
            HasUnsavedChanges = true;
    }

    private List<TourLocalStep> BuildLocalSteps()
    {
        // Zero-based index across all cards, so each shot's steps stay contiguous in the result.
        var idx = 0;
        return Screenshots
            .SelectMany(shot => shot.Steps.Select(step => new TourLocalStep
            {
                Index = idx++,
                Content = step.ContentHtml,
                Trigger = step.Trigger ?? string.Empty,
                Position = step.Position ?? "bottom",
                Fragile = step.IsFragile,
                InModal = step.IsInModal,
                ShotId = step.ShotId,
                MarkerX = step.MarkerX,
                MarkerY = step.MarkerY,
                ElementInfo = step.ElementInfo,
                StepUrl = step.StepUrl,
                MetaJson = step.MetaJson,
                AppName = step.AppName,
                DisplayType = step.DisplayType,
                OdooStepId = step.OdooStepId,
            }))
            .ToList();
    }

    private List<TourExportStep> BuildStepPayloads()
    {
        // Used only when SaveAsync has to create a record; it carries no shot ids or markers.
        return Screenshots.SelectMany(s => s.Steps).Select(step => new TourExportStep
        {
            Content = step.ContentHtml,
            Trigger = step.Trigger,
            Position = step.Position ?? "bottom",
            Fragile = step.IsFragile,
            InModal = step.IsInModal,
        }).ToList();
    }

    partial void OnSelectedStepChanged(SopStepVm? value)
    {
        // Clears every highlight before setting the new one.
        foreach (var shot in Screenshots)
        {
            shot.IsActive = false;
            foreach (var step in shot.Steps)
            {
                step.IsSelected = false;
            }
        }

        // With no selection, the preview image and label are cleared.
        if (value is null)
        {
            SelectedShotImagePath = null;
            SelectedStepScreenshotLabel = string.Empty;
            return;
        }

        // The owning card is found by scanning; for example, the label reads "Screenshot 2 · web".
        var owning = Screenshots.FirstOrDefault(s => s.Steps.Contains(value));
        value.IsSelected = true;
        if (owning is not null) owning.IsActive = true;
        SelectedShotImagePath = owning?.ImagePath;
        SelectedStepScreenshotLabel = owning is null ? string.Empty : $"{owning.Label} · {(value.IsNative ? "native" : "web")}";
    }

    // ----------------------------------------------------------------------
    // Autosave
    // ----------------------------------------------------------------------
    private DispatcherTimer? _autosaveTimer;
    /// <summary>
    /// Null until LoadNewAsync, LoadExisting or SaveAsync sets it; most write paths check it first.
    /// </summary>
    private TourLocalMetadata? _loadedMeta;

    /// <summary>
    /// Runs only when the flag's value changes. The timer therefore starts on the first edit after
    /// a save, and later edits while the flag is still true do not push it back, so autosave runs
    /// about 800 ms after that first edit.
    /// </summary>
    partial void OnHasUnsavedChangesChanged(bool value)
    {
        if (!value)
        {
            // Clearing the flag cancels a pending autosave.
            _autosaveTimer?.Stop();
            return;
        }
        // User clearly intends to save — treat this as a real draft so Back /
        // Discard never deletes potential work.
        _isUntouchedNewDraft = false;
        // Created on first use, at Background priority so that the save runs after input and
        // rendering work on the UI thread.
        if (_autosaveTimer is null)
        {
            _autosaveTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            _autosaveTimer.Tick += async (_, _) =>
            {
                // Stopped before saving so that each start gives one save.
                _autosaveTimer.Stop();
                await AutosaveAsync();
            };
        }
        // Stop then Start restarts the full interval.
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }
}
