using System.Windows;
using MelbeNor.Network;
using MelbeNor.Persistence;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Sop;

/// <summary>
/// The "Import from Caldafen" sheet: lists the server's tours (those already on this PC marked),
/// and imports the picked ones with their screenshots. <see cref="AnyImported"/> tells the tour
/// list whether to reload.
/// </summary>
public partial class TourImportPickerWindow : Window
{
    private const int PageSize = 50;

    private readonly IOdooApiClient _api;
    private readonly ITourLocalStore _store;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private List<TourImportRowVm> _rows = new();
    private bool _busy;

    internal TourImportPickerWindow(IOdooApiClient api, ITourLocalStore store, ISettingsStore settings, ILoggerFactory loggerFactory)
    {
        InitializeComponent();
        _api = api;
        _store = store;
        _logger = loggerFactory.CreateLogger<TourImportPickerWindow>();
        ServerText.Text = settings.ServerUrl;
        // Only a window already shown can own another.
        if ((Application.Current as MelbeNor.App.CaldafenApp)?.GetService<MelbeNor.UI.Main.MainWindow>() is { IsVisible: true } main)
            Owner = main;
        Loaded += async (_, _) => await LoadRowsAsync();
        Closed += (_, _) => _cts.Cancel();
    }

    /// <summary>True once at least one tour was stored on this PC.</summary>
    internal bool AnyImported { get; private set; }

    private async Task LoadRowsAsync()
    {
        StatusText.Text = "Loading the SOPs on Caldafen…";
        try
        {
            var items = new List<RecordedTourListItem>();
            // Page through the list until the server's total is reached or a page comes back short.
            while (true)
            {
                var page = await _api.ListRecordedToursAsync(PageSize, items.Count, _cts.Token);
                items.AddRange(page.Tours);
                if (page.Tours.Count < PageSize || items.Count >= page.Total) break;
            }
            var imported = TourServerImport.ImportedIds(await _store.ListAllAsync());
            _rows = items.Select(i => new TourImportRowVm(i, imported.Contains(i.Id))).ToList();
            TourList.ItemsSource = _rows;
            StatusText.Text = _rows.Count == 0 ? "There are no SOPs on Caldafen yet." : string.Empty;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not list the server's tours");
            StatusText.Text = UserFacingError.Describe(ex, "Couldn't load the SOPs");
        }
    }

    private void Row_Toggled(object sender, RoutedEventArgs e) => UpdateImportButton();

    private void UpdateImportButton()
    {
        var n = _rows.Count(r => r.IsSelected);
        ImportButton.IsEnabled = !_busy && n > 0;
        ImportButton.Content = n > 1 ? $"Import {n}" : "Import";
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var picked = _rows.Where(r => r.IsSelected && !r.AlreadyImported).ToList();
        if (picked.Count == 0) return;
        _busy = true;
        UpdateImportButton();
        TourList.IsEnabled = false;
        var failed = new List<string>();
        try
        {
            for (var i = 0; i < picked.Count; i++)
            {
                StatusText.Text = $"Importing \"{picked[i].Name}\" ({i + 1} of {picked.Count})…";
                try
                {
                    await TourServerImport.ImportAsync(_api, _store, picked[i].Item.Id, _cts.Token);
                    AnyImported = true;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Import of tour {Id} failed", picked[i].Item.Id);
                    failed.Add(UserFacingError.Describe(ex, $"Couldn't import \"{picked[i].Name}\""));
                }
            }
        }
        finally
        {
            _busy = false;
            TourList.IsEnabled = true;
        }

        // Closed while the last tour was arriving: there is no dialog left to answer.
        if (_cts.IsCancellationRequested) return;
        if (failed.Count == 0)
        {
            DialogResult = true;
            return;
        }
        StatusText.Text = string.Join(Environment.NewLine, failed);
        // The rows are listed again so the tours that did arrive show as imported.
        await LoadRowsAsync();
        StatusText.Text = string.Join(Environment.NewLine, failed);
        UpdateImportButton();
    }
}
