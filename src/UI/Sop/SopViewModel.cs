/*
 * Backs a WPF list of locally stored SOP cards. It loads every tour's metadata from the local
 * store into a master collection, then rebuilds the visible Sops collection from it whenever the
 * sync-state filter, a category chip or a tag chip changes. Category and tag choices come from the
 * remote API and are loaded only when settings report a configured connection. Commands raise
 * events so the hosting view can open composers or recorders, show dialogs for import and
 * deletion, and push selected cards through the sync engine one at a time. Each command that
 * changes stored data ends by calling RefreshAsync, which replaces the master list and reapplies
 * the filter on the UI thread.
 */
using System.IO;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.App;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.UI.Main;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Sop;

internal sealed partial class SopViewModel : ObservableObject
{
    private readonly ITourLocalStore _store;
    private readonly IOdooApiClient _api;
    private readonly SyncEngine _syncEngine;
    private readonly ISettingsStore _settings;
    private readonly ILogger<SopViewModel> _logger;
    /// <summary>
    /// Optional. When it is null, SyncSelectedAsync uploads each card without running the
    /// screenshot check first.
    /// </summary>
    private readonly MelbeNor.Annotation.SopPersonalDataRedactor? _redactor;

    [ObservableProperty]
    private ObservableCollection<SopCardVm> _sops = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEmpty))]
    private bool _isEmpty = true;

    public bool IsNotEmpty => !IsEmpty;
    /// <summary>
    /// Read from settings on every access rather than cached here.
    /// </summary>
    public bool IsConnected => _settings.IsConfigured;

    internal event Action? OpenNewComposer;
    internal event Action? OpenRecordMenu;
    internal event Action? StartTourRecording;
    internal event Action<TourLocalMetadata>? OpenExistingComposer;
    internal event Action<int, string>? TourSavedToOdoo;
    /// <summary>
    /// Lets outside code report a finished upload. The id and name are passed to subscribers
    /// unchanged.
    /// </summary>
    internal void RaiseTourSavedToOdoo(int id, string name) => TourSavedToOdoo?.Invoke(id, name);
    internal void OpenFromChrome(TourLocalMetadata meta) => OpenExistingComposer?.Invoke(meta);

    /// <summary>
    /// Master list of every locally stored card, rebuilt by RefreshAsync. Filtering reads from it
    /// and never changes it. ToggleSelectMode and CancelSelection walk this list when deselecting,
    /// so cards hidden by a filter are cleared too.
    /// </summary>
    private ObservableCollection<SopCardVm> _allSops = new();

    // ── Filters ──────────────────────────────────────────────────────────────

    public enum SopFilter { All, Synced, NotSynced }

    [ObservableProperty]
    private SopFilter _activeFilter = SopFilter.All;

    /// <summary>
    /// Toolkit-generated hook: every change of ActiveFilter rebuilds Sops at once.
    /// </summary>
    partial void OnActiveFilterChanged(SopFilter value) => ApplyFilter();

    [ObservableProperty]
    private ObservableCollection<FilterItemVm> _filterCategories = new();

    [ObservableProperty]
    private ObservableCollection<FilterItemVm> _filterTags = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FiltersActive))]
    private bool _showFilters;

    /// <summary>
    /// True as soon as any of the three filters narrows the list. With no catalogs loaded, only the
    /// sync-state filter can make it true.
    /// </summary>
    public bool FiltersActive =>
        ActiveFilter != SopFilter.All ||
        FilterCategories.Any(c => c.IsSelected) ||
        FilterTags.Any(t => t.IsSelected);

    public int CategorySelectedCount => FilterCategories.Count(c => c.IsSelected);
    public int TagSelectedCount => FilterTags.Count(t => t.IsSelected);
    public bool CategoryFilterActive => CategorySelectedCount > 0;
    public bool TagFilterActive => TagSelectedCount > 0;

    // ── Selection ────────────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isSelectMode;

    [ObservableProperty]
    private string _selectModeLabel = "Select";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyMessage = string.Empty;

    [ObservableProperty]
    private bool _isFilteredEmpty;

    public string SyncSelectionLabel
    {
        get
        {
            // Counts only selected cards in the visible list, so a card that was selected and then
            // hidden by a filter is not counted. For example, three selected cards give "Sync 3",
            // while none gives the plain label.
            var n = Sops.Count(c => c.IsSelected);
            return n > 0 ? $"Sync {n} to Caldafen" : "Sync to Caldafen";
        }
    }

    public string DeleteSelectionLabel
    {
        get
        {
            var n = Sops.Count(c => c.IsSelected);
            return n > 0 ? $"Delete {n}" : "Delete";
        }
    }

    /// <summary>
    /// An empty list reads as not all selected. Otherwise All would return true for zero cards and
    /// switch the label.
    /// </summary>
    public string SelectAllLabel => Sops.Count > 0 && Sops.All(c => c.IsSelected)
        ? "Clear all"
        : "Select all";

    // ── Constructor ──────────────────────────────────────────────────────────

    internal SopViewModel(ITourLocalStore store, IOdooApiClient api,
        SyncEngine syncEngine, ISettingsStore settings, ILogger<SopViewModel> logger,
        MelbeNor.Annotation.SopPersonalDataRedactor? redactor = null)
    {
        _store = store;
        _api = api;
        _syncEngine = syncEngine;
        _settings = settings;
        _logger = logger;
        _redactor = redactor;
        // Both loads start without being awaited, so the constructor returns at once. Each load
        // marshals its results onto the UI dispatcher and logs its own failures, and they may
        // finish in either order.
        _ = RefreshAsync();
        _ = LoadFiltersAsync();
    }

    internal async Task RefreshAsync()
    {
        try
        {
            var all = await _store.ListAllAsync();
            // Invoke runs synchronously on the UI thread, where the bound collection must be
            // replaced. The store query has already completed by this point.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _allSops = new ObservableCollection<SopCardVm>(
                    all.Select(m => new SopCardVm(m, _store)));
                ApplyFilter();
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh SOP list");
        }
    }

    private async Task LoadFiltersAsync()
    {
        // With no configured connection the chip collections stay empty, so category and tag
        // filters have nothing to select.
        if (!IsConnected) return;
        try
        {
            var cats = await _api.ListTourCategoriesAsync();
            // Both catalogs are fetched before the UI update. If either call throws, neither
            // collection is replaced and the failure is logged only at debug level.
            var tags = await _api.ListTourTagsAsync();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                FilterCategories = new ObservableCollection<FilterItemVm>(
                    cats.Select(c => new FilterItemVm(c.Id, c.Name, "")));
                FilterTags = new ObservableCollection<FilterItemVm>(
                    tags.Select(t => new FilterItemVm(t.Id, t.Name, t.Color)));
                // Any property change on a chip reruns the filter and re-raises the counters.
                // These computed properties have no backing fields, so they would not notify on
                // their own.
                foreach (var item in FilterCategories.Concat(FilterTags))
                    item.PropertyChanged += (_, _) =>
                    {
                        ApplyFilter();
                        OnPropertyChanged(nameof(FiltersActive));
                        OnPropertyChanged(nameof(CategorySelectedCount));
                        OnPropertyChanged(nameof(TagSelectedCount));
                        OnPropertyChanged(nameof(CategoryFilterActive));
                        OnPropertyChanged(nameof(TagFilterActive));
                    };
            });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load filter catalogs");
        }
    }

    private void ApplyFilter()
    {
        // Categories are matched by id against each card's CategoryId. Tags are matched by name
        // against the card's tag list, ignoring case.
        var selectedCatIds = FilterCategories.Where(c => c.IsSelected).Select(c => c.Id).ToHashSet();
        var selectedTagNames = FilterTags.Where(t => t.IsSelected).Select(t => t.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The sync-state filter is applied first, and the category and tag filters then narrow
        // that result. A card must pass every active filter, while choices within one filter act
        // as alternatives.
        IEnumerable<SopCardVm> filtered = ActiveFilter switch
        {
            SopFilter.Synced    => _allSops.Where(c => c.IsSynced),
            SopFilter.NotSynced => _allSops.Where(c => !c.IsSynced),
            _                   => _allSops,
        };

        if (selectedCatIds.Count > 0)
            filtered = filtered.Where(c => c.Meta.CategoryId.HasValue && selectedCatIds.Contains(c.Meta.CategoryId.Value));

        if (selectedTagNames.Count > 0)
            filtered = filtered.Where(c => c.Meta.Tags?.Any(t => selectedTagNames.Contains(t.Name)) == true);

        // Materialised once, so the emptiness check and the new collection come from the same
        // pass.
        var result = filtered.ToList();
        Sops = new ObservableCollection<SopCardVm>(result);
        IsEmpty = _allSops.Count == 0;
        IsFilteredEmpty = !IsEmpty && result.Count == 0;
        // The selection labels read Sops, which was just replaced, so they are re-raised.
        OnPropertyChanged(nameof(SyncSelectionLabel));
        OnPropertyChanged(nameof(DeleteSelectionLabel));
        OnPropertyChanged(nameof(SelectAllLabel));
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    [RelayCommand]
    public void NewSop() => OpenNewComposer?.Invoke();

    [RelayCommand]
    public void RecordSop() => OpenRecordMenu?.Invoke();

    [RelayCommand]
    public void RecordTour() => StartTourRecording?.Invoke();

    public void OpenSop(TourLocalMetadata meta) => OpenExistingComposer?.Invoke(meta);

    [RelayCommand]
    public void ToggleSelectMode()
    {
        IsSelectMode = !IsSelectMode;
        SelectModeLabel = IsSelectMode ? "Done" : "Select";
        // Leaving select mode clears the selection on every card, including cards hidden by the
        // current filter.
        if (!IsSelectMode)
            foreach (var item in _allSops)
                item.IsSelected = false;
        OnPropertyChanged(nameof(SyncSelectionLabel));
        OnPropertyChanged(nameof(DeleteSelectionLabel));
        OnPropertyChanged(nameof(SelectAllLabel));
    }

    [RelayCommand]
    public void ToggleFilters() => ShowFilters = !ShowFilters;

    [RelayCommand]
    public void ClearFilters()
    {
        // A change to ActiveFilter reruns the filter through its hook, and each chip reset reruns
        // it through the chip handler. The final ApplyFilter covers the case where nothing changed
        // or no chips were loaded.
        ActiveFilter = SopFilter.All;
        foreach (var f in FilterCategories) f.IsSelected = false;
        foreach (var f in FilterTags) f.IsSelected = false;
        OnPropertyChanged(nameof(FiltersActive));
        OnPropertyChanged(nameof(CategorySelectedCount));
        OnPropertyChanged(nameof(TagSelectedCount));
        OnPropertyChanged(nameof(CategoryFilterActive));
        OnPropertyChanged(nameof(TagFilterActive));
        ApplyFilter();
    }

    /// <summary>
    /// Called from outside when a card's selection changes, because this view model does not
    /// subscribe to the cards.
    /// </summary>
    internal void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SyncSelectionLabel));
        OnPropertyChanged(nameof(DeleteSelectionLabel));
        OnPropertyChanged(nameof(SelectAllLabel));
    }

    [RelayCommand]
    public void SelectAll()
    {
        // Works as a toggle over the visible cards. If every visible card is selected, all are
        // cleared; otherwise all are selected. Hidden cards are left as they are.
        var allSelected = Sops.Count > 0 && Sops.All(c => c.IsSelected);
        foreach (var item in Sops)
            item.IsSelected = !allSelected;
        OnPropertyChanged(nameof(SelectAllLabel));
        OnPropertyChanged(nameof(SyncSelectionLabel));
        OnPropertyChanged(nameof(DeleteSelectionLabel));
    }

    [RelayCommand]
    public void CancelSelection()
    {
        IsSelectMode = false;
        SelectModeLabel = "Select";
        foreach (var item in _allSops)
            item.IsSelected = false;
    }

    [RelayCommand]
    public async Task ImportFileAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import SOP",
            Filter = "Caldafen Tour (*.foxtour)|*.foxtour|Zip archive (*.zip)|*.zip|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, and anything other than true means nothing is
        // imported.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var meta = await _store.ImportFoxTourAsync(dlg.FileName);
            // The list is reloaded before the confirmation appears, so the new card is already
            // shown. An exception from the import itself lands in the catch below.
            await RefreshAsync();
            System.Windows.MessageBox.Show(
                $"Imported \"{meta.Name}\".",
                "Import SOP",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SOP import failed for {File}", dlg.FileName);
            System.Windows.MessageBox.Show(
                UserFacingError.Describe(ex, "Couldn't import this file"),
                "Import SOP",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public async Task ImportFromCaldafen()
    {
        if (!IsConnected)
        {
            System.Windows.MessageBox.Show(
                "Connect to Caldafen in Settings first.",
                "Import from Caldafen",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // The logger factory comes from the running application's service provider. If the current
        // application is not that type, the command ends without a message.
        var factory = (System.Windows.Application.Current as CaldafenApp)?.GetRequiredService<ILoggerFactory>();
        if (factory is null) return;

        var picker = new TourImportPickerWindow(_api, _store, _settings, factory);
        picker.ShowDialog();

        // The list is reloaded only when the picker reports at least one import.
        if (picker.AnyImported)
            await RefreshAsync();
    }

    [RelayCommand]
    public void EditSop(SopCardVm card) => OpenExistingComposer?.Invoke(card.Meta);

    [RelayCommand]
    public async Task RevealSopAsync(SopCardVm card)
    {
        var path = await _store.GetCanonicalFilePathAsync(card.Meta.Id);
        // The file is checked on disk before Explorer starts with /select, which opens the folder
        // with that file highlighted. A missing path or file does nothing.
        if (path is not null && File.Exists(path))
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    [RelayCommand]
    public async Task DeleteSopAsync(SopCardVm card)
    {
        // Removal from the server is offered only for a synced card while connected.
        var canDeleteEverywhere = card.IsSynced && IsConnected;
        var dlg = new DeleteTourConfirmWindow($"Delete \"{card.Name}\" from this device?", canDeleteEverywhere);
        if (dlg.ShowDialog() != true || !dlg.Confirmed) return;

        // Remote deletion needs both the chosen scope and a server id on the card. A failed remote
        // delete is only logged, and the local copy is still removed afterwards.
        if (dlg.Scope == TourDeleteScope.Both && card.Meta.OdooTourId is int odooId)
        {
            try { await _api.DeleteRecordedTourAsync(odooId); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete tour {Id} from Caldafen", odooId);
            }
        }

        await _store.DeleteAsync(card.Meta.Id);
        await RefreshAsync();
    }

    [RelayCommand]
    public async Task SyncSelectedAsync()
    {
        // Only visible selected cards are synced. The selection is copied to a list, so the
        // refresh at the end cannot change what is being iterated.
        var selected = Sops.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0) return;
        IsBusy = true;
        BusyMessage = $"Syncing {selected.Count} SOP(s)…";
        var failures = new List<(string Name, string Message)>();
        try
        {
            foreach (var card in selected)
            {
                BusyMessage = $"Syncing \"{card.Name}\"…";
                // Screenshots still waiting for the personal-data check are checked first; one the
                // check could not clear keeps the SOP from uploading (the failure below says so).
                if (_redactor is not null)
                    await _redactor.EnsureCheckedAsync(_store, card.Meta.Id);
                // Failure is reported as a non-null message rather than an exception. Cards are
                // uploaded one after another, and one failure does not stop the rest.
                var err = await _syncEngine.UploadTourAsync(card.Meta.Id);
                if (err is not null)
                {
                    _logger.LogWarning("Sync failed for {Id}: {Error}", card.Meta.Id, err);
                    failures.Add((card.Name, err));
                }
            }
        }
        finally
        {
            // Clears the busy state, reloads the list and leaves select mode even if the redactor
            // or the engine throws. In that case the exception propagates and the summary below is
            // skipped.
            IsBusy = false;
            BusyMessage = string.Empty;
            await RefreshAsync();
            IsSelectMode = false;
            SelectModeLabel = "Select";
        }

        if (failures.Count > 0)
        {
            // A single failure shows its own message, while several are summarised. For example,
            // two failures out of five selected read "2 of 5".
            var msg = failures.Count == 1
                ? $"Couldn't sync \"{failures[0].Name}\" — {failures[0].Message}"
                : $"Couldn't sync {failures.Count} of {selected.Count} SOP(s). Check the logs for details.";
            (System.Windows.Application.Current as CaldafenApp)?.GetRequiredService<MainWindow>()
                ?.ShowToast(msg, 4500, false);
        }
    }

    [RelayCommand]
    public async Task DeleteSelectedAsync()
    {
        var selected = Sops.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0) return;
        // Remote deletion is offered when connected and at least one selected card is synced.
        // Cards without a server id are still deleted only locally.
        var canDeleteEverywhere = IsConnected && selected.Any(c => c.IsSynced);
        var dlg = new DeleteTourConfirmWindow($"Delete {selected.Count} SOP(s) from this device?", canDeleteEverywhere);
        if (dlg.ShowDialog() != true || !dlg.Confirmed) return;
        IsBusy = true;
        BusyMessage = "Deleting…";
        try
        {
            foreach (var card in selected)
            {
                // The scope is chosen once in the dialog and applied to each card. A remote
                // failure is logged, and the local delete still runs for that card.
                if (dlg.Scope == TourDeleteScope.Both && card.Meta.OdooTourId is int odooId)
                {
                    try { await _api.DeleteRecordedTourAsync(odooId); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete tour {Id} from Caldafen", odooId);
                    }
                }
                await _store.DeleteAsync(card.Meta.Id);
            }
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
            await RefreshAsync();
            IsSelectMode = false;
            SelectModeLabel = "Select";
        }
    }
}
