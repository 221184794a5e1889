using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelbeNor.App;
using MelbeNor.Drawings;
using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// The Drawings page: the selected project's sheets by discipline, keep offline and sync, and the
/// sheet viewer for a sheet opened from the list. Like the daily report page, the view resolves
/// its view-model on the first Loaded and reloads it on every Loaded.
/// </summary>
public partial class DrawingsView : UserControl
{
    private DrawingsViewModel? _vm;

    public DrawingsView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (Application.Current is not CaldafenApp app) return;
            if (_vm is null)
            {
                _vm = app.GetRequiredService<DrawingsViewModel>();
                _vm.OpenRequested += OnOpenRequested;
                DataContext = _vm;
            }
            await _vm.LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            if (_vm is null) return;
            // The view-model is a singleton, so it must not keep this view alive.
            _vm.OpenRequested -= OnOpenRequested;
            _vm = null;
        };
    }

    private void OnOpenRequested(DrawingSheet sheet, OfflineSheetEntry? offline, string? localPath, DateTimeOffset? syncedAt)
    {
        if (Application.Current is not CaldafenApp app) return;
        var viewer = new SheetViewerWindow(sheet, offline, localPath, syncedAt,
            app.GetRequiredService<IOdooApiClient>(), app.GetRequiredService<ISettingsStore>(), app.GetRequiredService<ICredentialStore>())
        {
            Owner = Window.GetWindow(this),
        };
        viewer.Show();
    }

    private void Sheets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row opens it, not one on a group header or the scroll bar.
        if (ItemsControl.ContainerFromElement(Sheets, (DependencyObject)e.OriginalSource) is ListViewItem { Content: SheetRow row })
            _vm?.OpenCommand.Execute(row);
    }
}
