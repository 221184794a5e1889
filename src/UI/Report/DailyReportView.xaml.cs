/*
 * Hosts the daily report page and answers the view-model's requests for dialogs: the activity
 * composer, a multi-select image picker, the submit confirmation and a failure message. Unloaded
 * unsubscribes and drops the view-model, so the next Loaded resolves and wires it again.
 */
using System.Windows;
using System.Windows.Controls;
using MelbeNor.App;
using MelbeNor.Dcr;
using Microsoft.Win32;

namespace MelbeNor.UI.Report;

// The Daily report page: adding/editing activity modals, the submit confirmation
// and the photo picker. The view resolves the view-model on the first Loaded
// and reloads it on every Loaded.
public partial class DailyReportView : UserControl
{
    private DailyReportViewModel? _vm;

    public DailyReportView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // Outside the CaldafenApp host, nothing is wired and nothing is loaded.
            if (Application.Current is not CaldafenApp app) return;
            if (_vm is null)
            {
                _vm = app.GetRequiredService<DailyReportViewModel>();
                _vm.ComposerRequested += OnComposerRequested;
                _vm.PhotoPickRequested += OnPhotoPickRequested;
                _vm.SubmitFailed += OnSubmitFailed;
                // ConfirmSubmit returns true for OK, and false for Cancel or when the box is
                // closed.
                _vm.ConfirmSubmit = message => MessageBox.Show(Window.GetWindow(this), message, "Submit report", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
                DataContext = _vm;
            }
            await _vm.LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            if (_vm is null) return;
            _vm.ComposerRequested -= OnComposerRequested;
            _vm.PhotoPickRequested -= OnPhotoPickRequested;
            _vm.SubmitFailed -= OnSubmitFailed;
            // Clearing the callback and the handlers stops the view-model from calling into this
            // detached view.
            _vm.ConfirmSubmit = null;
            _vm = null;
        };
    }

    private void OnComposerRequested(LocalDcrLine? editing)
    {
        if (_vm is null) return;
        var dialog = new ActivityComposerWindow(_vm.Categories, editing) { Owner = Window.GetWindow(this) };
        // The draft goes back with the original line, which is null for a new activity. If the
        // dialog is cancelled, nothing is saved.
        if (dialog.ShowDialog() == true && dialog.Result is { } draft) _vm.SaveActivity(editing, draft);
    }

    private void OnSubmitFailed(string message) => MessageBox.Show(Window.GetWindow(this), message, "The report wasn't submitted", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void OnPhotoPickRequested()
    {
        if (_vm is null) return;
        var dialog = new OpenFileDialog
        {
            Title = "Choose photos to attach to today's report",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.heic;*.webp;*.bmp;*.gif",
            Multiselect = true
        };
        // The chosen paths reach the view-model only when the picker is confirmed.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) _vm.AddPhotos(dialog.FileNames);
    }
}
