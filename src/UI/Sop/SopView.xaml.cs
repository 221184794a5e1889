using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MelbeNor.Ipc;
using MelbeNor.Persistence;
using MelbeNor.UI.Main;
using MelbeNor.Utilities;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Sop;

/// <summary>
/// The "sop" section of the main window, bound to the SopViewModel singleton. It answers the view
/// model's requests: the composer (new or existing SOP) takes the page's place until it closes,
/// the record menu offers a browser tour or a screen recording, and a browser tour is started
/// through the extension. A tour the composer saved to the server is passed on to the view model,
/// which the tray relays to the extension.
/// </summary>
public partial class SopView : UserControl
{
    private readonly SopViewModel? _vm;
    private readonly SopComposerView _composerView = new();
    private static SopComposerViewModel? _composer;

    /// <summary>The SOP open in the composer, for the Add Screenshot to SOP hotkey; null while none is.</summary>
    internal static SopComposerViewModel? OpenComposer => _composer;

    public SopView()
    {
        InitializeComponent();
        foreach (var icon in new[] { RX.FolderAdd, RX.Download2, RX.RecordCircle, RX.ImageAdd, RX.Pencil, RX.ExternalLink, RX.DeleteBin })
            Resources["Glyph" + icon] = RxGlyphs.Text(icon);
        Resources["GlyphFont"] = new FontFamily(RxGlyphs.FontFamily);
        _vm = App?.GetRequiredService<SopViewModel>();
        DataContext = _vm;
        ComposerHost.Content = _composerView;
        if (_vm is null) return;
        _vm.OpenNewComposer += OnOpenNewComposer;
        _vm.OpenExistingComposer += OnOpenExistingComposer;
        _vm.OpenRecordMenu += OnOpenRecordMenu;
        _vm.StartTourRecording += OnStartTourRecording;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SopViewModel.ActiveFilter)) SyncFilterBox.SelectedIndex = (int)_vm.ActiveFilter;
        };
    }

    private static MelbeNor.App.CaldafenApp? App => Application.Current as MelbeNor.App.CaldafenApp;

    // --- The list -------------------------------------------------------------------------------

    private void SyncFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is not null && SyncFilterBox.SelectedIndex >= 0)
            _vm.ActiveFilter = (SopViewModel.SopFilter)SyncFilterBox.SelectedIndex;
    }

    /// <summary>A click on a card opens it, or in select mode ticks it.</summary>
    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_vm is null || sender is not FrameworkElement { DataContext: SopCardVm card }) return;
        if (_vm.IsSelectMode)
        {
            card.IsSelected = !card.IsSelected;
            _vm.NotifySelectionChanged();
        }
        else
        {
            _vm.EditSopCommand.Execute(card);
        }
    }

    private void Card_SelectionChanged(object sender, RoutedEventArgs e) => _vm?.NotifySelectionChanged();

    // --- The composer ---------------------------------------------------------------------------

    private async void OnOpenNewComposer()
    {
        if (ShowComposer() is not { } composer) return;
        try
        {
            await composer.LoadNewAsync();
        }
        catch (Exception ex)
        {
            Log(ex, "Could not start a new SOP");
            CloseComposer(composer);
            MessageBox.Show(UserFacingError.Describe(ex, "Couldn't start a new SOP"), "New SOP",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnOpenExistingComposer(TourLocalMetadata meta)
    {
        if (ShowComposer() is not { } composer) return;
        try
        {
            // The list reads a SOP from its .foxtour file; loading it from the store unpacks its
            // workspace, where the composer finds the screenshots.
            var store = App?.GetRequiredService<ITourLocalStore>();
            var current = store is null ? null : await store.LoadMetadataAsync(meta.Id);
            if (_composer == composer) composer.LoadExisting(current ?? meta);
        }
        catch (Exception ex)
        {
            Log(ex, "Could not open the SOP");
            CloseComposer(composer);
            MessageBox.Show(UserFacingError.Describe(ex, "Couldn't open the SOP"), "Open SOP",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A new composer in the page's place. A SOP already open is closed first, as its Back does
    /// (its edits are autosaved; an untouched new draft is removed).
    /// </summary>
    private SopComposerViewModel? ShowComposer()
    {
        _composer?.BackCommand.Execute(null);
        var composer = App?.GetService<SopComposerViewModel>();
        if (composer is null) return null;
        composer.CloseRequested += () => CloseComposer(composer);
        composer.TourSavedToOdoo += (id, name) =>
        {
            _vm?.RaiseTourSavedToOdoo(id, name);
            _ = _vm?.RefreshAsync();
        };
        _composer = composer;
        _composerView.Composer = composer;
        ListPanel.Visibility = Visibility.Collapsed;
        ComposerHost.Visibility = Visibility.Visible;
        return composer;
    }

    private async void CloseComposer(SopComposerViewModel composer)
    {
        if (_composer != composer) return;
        _composer = null;
        _composerView.Composer = null;
        ComposerHost.Visibility = Visibility.Collapsed;
        ListPanel.Visibility = Visibility.Visible;
        if (_vm is null) return;
        // An edit is autosaved 800 ms after the last change; the list is read once that has landed.
        if (composer.HasUnsavedChanges) await Task.Delay(1200);
        await _vm.RefreshAsync();
    }

    // --- Recording ------------------------------------------------------------------------------

    private void OnOpenRecordMenu()
    {
        if (_vm is null) return;
        var menu = new ContextMenu { PlacementTarget = RecordButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = "Record a tour in the browser", Command = _vm.RecordTourCommand });
        var screen = new MenuItem { Header = "Record the screen" };
        screen.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is MainWindow main) main.ViewModel.ActiveSection = "record";
        };
        menu.Items.Add(screen);
        menu.IsOpen = true;
    }

    /// <summary>The extension records a tour in the browser; it is asked to start through its host.</summary>
    private async void OnStartTourRecording()
    {
        var bridge = App?.GetService<GuiNmBridge>();
        if (bridge is null || !bridge.HasEventSinks)
        {
            MessageBox.Show("Open Odoo in your browser with the Caldafen extension, then start the recording again.",
                "Record a tour", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await bridge.PushTourStartAsync();
        (Window.GetWindow(this) as MainWindow)?.ShowToast("The recording starts in your browser", 2500, true);
    }

    private static void Log(Exception ex, string message) =>
        App?.GetService<ILogger<SopView>>()?.LogError(ex, message);
}
