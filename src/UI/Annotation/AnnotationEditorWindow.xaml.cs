using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using MelbeNor.Annotation;
using MelbeNor.Capture;
using MelbeNor.Persistence;
using MelbeNor.UI.Screenshot;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace MelbeNor.UI.Annotation;

/// <summary>
/// The annotation editor window. For a capture (<see cref="OpenCapture"/>) it loads the .selvafen,
/// autosaves into the capture library and tells the screenshot page each time it saves; for an SOP
/// shot (<see cref="EditSopShot"/>) it edits the composer's document in place, modally. Either way
/// it can copy or export the flattened image and copy the image's text.
/// </summary>
internal sealed partial class AnnotationEditorWindow : Window
{
    /// <summary>The capture editors open now, by capture id: a capture opens in one window only.</summary>
    private static readonly Dictionary<string, AnnotationEditorWindow> OpenCaptures = new();

    private readonly AnnotationDocument _doc;
    private readonly BitmapSource _image;
    private readonly AnnotationEditorView _editor;
    private readonly OcrEngine? _ocr;
    private readonly ISettingsStore? _settings;
    private readonly ILogger<AnnotationEditorWindow>? _logger;
    private string _exportName = "Annotated.png";

    // Set for a capture only.
    private CaptureRecord? _record;
    private CaptureStore? _store;
    private ScreenshotViewModel? _screenshots;
    private AnnotationAutoSaver? _saver;
    private Task? _lastWrite;

    private AnnotationEditorWindow(AnnotationDocument doc, BitmapSource image)
    {
        InitializeComponent();
        _doc = doc;
        _image = image;
        var app = Application.Current as MelbeNor.App.CaldafenApp;
        _ocr = app?.GetService<OcrEngine>();
        _settings = app?.GetService<ISettingsStore>();
        _logger = app?.GetService<ILogger<AnnotationEditorWindow>>();

        _editor = new AnnotationEditorView(doc, image);
        EditorHost.Content = _editor;
        CopyImageButton.Content = AnnotationEditorView.IconLabel(RX.FileCopy, "Copy image");
        CopyTextButton.Content = AnnotationEditorView.IconLabel(RX.Clipboard, "Copy text");
        ExportButton.Content = AnnotationEditorView.IconLabel(RX.Download2, "Export PNG…");
        CopyTextButton.IsEnabled = _ocr is not null;
        Loaded += (_, _) => _editor.Surface.Focus();
    }

    /// <summary>Edits an SOP shot's annotations in place on <paramref name="doc"/>, modally.</summary>
    internal static void EditSopShot(AnnotationDocument doc, BitmapSource baseImage, Window? owner)
    {
        var win = new AnnotationEditorWindow(doc, baseImage) { Title = "Annotate screenshot" };
        // Only a window already shown can own another.
        if (owner is { IsVisible: true })
        {
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        win.ShowDialog();
    }

    /// <summary>
    /// Opens a capture of the library in the editor, or brings its open editor to the front. Its
    /// edits are saved back into the capture as they are made.
    /// </summary>
    internal static void OpenCapture(CaptureRecord record)
    {
        if (OpenCaptures.TryGetValue(record.Id, out var open))
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        if (Application.Current is not MelbeNor.App.CaldafenApp app) return;

        BitmapSource? image = null;
        DocumentSnapshot? snapshot = null;
        try
        {
            (image, snapshot, _) = new SelvafenSerializer().Load(record.FilePath);
        }
        catch (Exception ex)
        {
            app.GetService<ILogger<AnnotationEditorWindow>>()?.LogWarning(ex, "Could not open capture {Path}", record.FilePath);
        }
        if (image is null)
        {
            MessageBox.Show("This capture could not be opened.", "Annotate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var doc = new AnnotationDocument();
        if (snapshot is not null) doc.LoadFromSnapshot(snapshot);

        var win = new AnnotationEditorWindow(doc, image) { Title = "Annotate · " + record.FileName };
        win.AutosaveInto(record, app.GetRequiredService<CaptureStore>(), app.GetRequiredService<ScreenshotViewModel>());
        OpenCaptures[record.Id] = win;
        win.Closed += (_, _) => OpenCaptures.Remove(record.Id);
        win.Show();
        win.Activate();
    }

    private void AutosaveInto(CaptureRecord record, CaptureStore store, ScreenshotViewModel screenshots)
    {
        _record = record;
        _store = store;
        _screenshots = screenshots;
        _exportName = Path.ChangeExtension(record.FileName, ".png");
        _saver = new AnnotationAutoSaver(_doc, SaveInBackground, _ => SaveNow(), _editor.Surface.CommitTextEdit);
    }

    private Task SaveInBackground(DocumentSnapshot snapshot)
    {
        var write = _store!.SaveAnnotationsAsync(_record!.Id, snapshot);
        _lastWrite = write;
        return NotifySavedAsync(write);
    }

    private async Task NotifySavedAsync(Task write)
    {
        await write;
        _screenshots?.NotifyAnnotationSaved(_record!.Id);
    }

    private void SaveNow()
    {
        // A background write still running would otherwise land after this one, with older state.
        try { _lastWrite?.Wait(); }
        catch (AggregateException ex) { _logger?.LogWarning(ex, "Background annotation save failed"); }
        _store!.SaveAnnotations(_record!.Id, _doc);
        _screenshots?.NotifyAnnotationSaved(_record.Id);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel) return;
        _saver?.Flush();
        _saver?.Stop();
    }

    protected override void OnClosed(EventArgs e)
    {
        _editor.Detach();
        base.OnClosed(e);
    }

    /// <summary>The image with its annotations drawn in and its crop applied, as PNG bytes.</summary>
    private byte[] RenderPng()
    {
        _editor.Surface.CommitTextEdit();
        return new AnnotationRenderer().Render(_image, _doc);
    }

    private BitmapSource RenderImage()
    {
        using var ms = new MemoryStream(RenderPng());
        var frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    private void OnCopyImage(object sender, RoutedEventArgs e)
    {
        try
        {
            ScreenshotViewModel.CopyImageToClipboard(RenderImage());
            StatusText.Text = "Image copied to the clipboard.";
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Copying the annotated image failed");
            StatusText.Text = "The image could not be copied.";
        }
    }

    private async void OnCopyText(object sender, RoutedEventArgs e)
    {
        if (_ocr is null) return;
        CopyTextButton.IsEnabled = false;
        StatusText.Text = "Reading the text…";
        try
        {
            string? language = _settings?.CaptureOcrLanguage();
            string? text = await _ocr.ExtractTextAsync(RenderImage(), language);
            if (text is null)
            {
                StatusText.Text = "The text could not be read.";
            }
            else if (string.IsNullOrWhiteSpace(text))
            {
                StatusText.Text = OcrEngine.IsAvailable(language)
                    ? "No text was found in the image."
                    : "Text recognition is not installed for this language.";
            }
            else
            {
                Clipboard.SetText(text);
                StatusText.Text = "Text copied to the clipboard.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Copying the image's text failed");
            StatusText.Text = "The text could not be copied.";
        }
        finally
        {
            CopyTextButton.IsEnabled = true;
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        _saver?.Flush();
        var dlg = new SaveFileDialog
        {
            FileName = _exportName,
            DefaultExt = ".png",
            Filter = "PNG image (*.png)|*.png",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dlg.FileName, RenderPng());
            StatusText.Text = "Saved " + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Exporting the annotated image failed");
            StatusText.Text = "The image could not be saved.";
        }
    }

    private void OnDone(object sender, RoutedEventArgs e) => Close();
}
