/*
 * Wraps one capture record for a gallery card, passing through its labels and formatting the
 * title, date group and time from the local capture time. The thumbnail loads lazily: the first
 * read of Thumbnail starts a background render and returns null. A later PropertyChanged
 * notification makes the binding read the cached scaled image. A separate method writes the
 * rendered image to a temp PNG for drag-and-drop and returns its path. Both image paths swallow
 * exceptions and return null instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Capture;

namespace MelbeNor.UI.Screenshot;

/// <summary>Un record expuesto a un grid. Thumbnail lazy y PNG temp para drag.</summary>
internal sealed class CaptureCardVm : System.ComponentModel.INotifyPropertyChanged
{
    private readonly CaptureStore _store;
    private BitmapSource? _thumbnail;
    private bool _thumbnailRequested;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public CaptureRecord Record { get; }
    public string FileName => Record.FileName;
    public string SourceLabel => Record.SourceLabel;
    public string TimeLabel => Record.TimeLabel;
    public string DimensionLabel => Record.DimensionLabel;
    public bool IsAnnotated => Record.IsAnnotated;

    public string Title => GalleryFormat.CardTitle(Record.FileName);
    public string DateGroup => GalleryFormat.DateGroup(Record.CapturedAt.LocalDateTime);
    public string CardTimeLabel => GalleryFormat.TimeLabel(Record.CapturedAt.LocalDateTime);

    public BitmapSource? Thumbnail
    {
        get
        {
            // The flag is set before the load starts, so repeated reads while loading start only
            // one load, and a failed load is never retried.
            if (!_thumbnailRequested)
            {
                _thumbnailRequested = true;
                _ = LoadThumbnailAsync();
            }
            return _thumbnail;
        }
    }

    private async Task LoadThumbnailAsync()
    {
        // Rendering and scaling run on a thread-pool thread; when called from the UI thread, the
        // code after await resumes on that thread.
        var t = await Task.Run(LoadThumbnail);
        // On failure the thumbnail stays null and no notification is raised.
        if (t is null) return;
        _thumbnail = t;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Thumbnail)));
    }

    public CaptureCardVm(CaptureRecord r, CaptureStore store)
    {
        Record = r;
        _store = store;
    }

    /// <summary>Escribe el PNG anotado en %TEMP%/.../drag para WPF DoDragDrop.</summary>
    internal string? PreparePngForDrag()
    {
        try
        {
            var img = _store.LoadRenderedImage(Record);
            if (img is null) return null;
            var dir = Path.Combine(Path.GetTempPath(), "MelbeNor", "drag");
            Directory.CreateDirectory(dir);
            // The file is named by record id and opened with FileMode.Create, so dragging the same
            // card again overwrites it.
            var path = Path.Combine(dir, $"{Record.Id}.png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            enc.Save(fs);
            return path;
        }
        catch { return null; }
    }

    private BitmapSource? LoadThumbnail()
    {
        try
        {
            var img = _store.LoadRenderedImage(Record);
            if (img is null) return null;
            // Fixes the width at 160 pixels and keeps the aspect ratio, so a 1920x1080 image
            // becomes 160x90.
            var scale = 160.0 / img.PixelWidth;
            var t = new TransformedBitmap(img, new ScaleTransform(scale, scale));
            // Freezing lets the UI thread use a bitmap that was built on a worker thread.
            t.Freeze();
            return t;
        }
        catch { return null; }
    }
}
