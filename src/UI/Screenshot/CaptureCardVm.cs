using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Capture;

namespace MelbeNor.UI.Screenshot;

// Per-card view-model for the gallery and the recent strip. The thumbnail
// is decoded lazily (the first time the card is bound) on a background
// task so a large gallery doesn't stall on open; the card raises
// PropertyChanged for Thumbnail when the bitmap lands and returns null until then.
internal sealed class CaptureCardVm : INotifyPropertyChanged
{
    /// <summary>
    /// Needed by PreparePngForDrag and LoadThumbnail, which both render from the full capture.
    /// </summary>
    private readonly CaptureStore _store;
    private BitmapSource? _thumbnail;
    private bool _thumbnailRequested;

    public event PropertyChangedEventHandler? PropertyChanged;

    public CaptureRecord Record { get; }

    public string FileName => Record.FileName;
    public string SourceLabel => Record.SourceLabel;
    public string TimeLabel => Record.TimeLabel;
    public string DimensionLabel => Record.DimensionLabel;
    public bool IsAnnotated => Record.IsAnnotated;

    // Sidebar presentation: a date-section heading, a filename-based title and
    // a time label, all taken from the capture record.
    public string Title => GalleryFormat.CardTitle(Record.FileName);
    public string DateGroup => GalleryFormat.DateGroup(Record.CapturedAt.LocalDateTime);
    public string CardTimeLabel => GalleryFormat.TimeLabel(Record.CapturedAt.LocalDateTime);

    public CaptureCardVm(CaptureRecord r, CaptureStore store) { Record = r; _store = store; }

    public BitmapSource? Thumbnail
    {
        get
        {
            // The flag is set before the load starts and never cleared, so a failed decode is not
            // retried and the card keeps showing no thumbnail.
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
        // Decoding runs on the thread pool. When the getter is called from a binding, the
        // continuation comes back on the UI thread, so PropertyChanged is raised there.
        BitmapSource? bmp = await Task.Run(LoadThumbnail);
        if (bmp == null) return;
        _thumbnail = bmp;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
    }

    // Snapshot the rendered bitmap to a PNG in a temp folder so the card can be
    // dragged out of the app into another app.
    internal string? PreparePngForDrag()
    {
        try
        {
            // Any failure below, including the save, returns null, so the drag gets no file.
            BitmapSource? full = _store.LoadRenderedImage(Record);
            if (full == null) return null;
            string dir = Path.Combine(Path.GetTempPath(), "MelbeNor", "drag");
            Directory.CreateDirectory(dir);
            // The file is named by record id and FileMode.Create truncates it, so dragging the
            // same card again overwrites one file.
            string path = Path.Combine(dir, Record.Id + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(full));
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                encoder.Save(fs);
            return path;
        }
        catch { return null; }
    }

    private BitmapSource? LoadThumbnail()
    {
        try
        {
            BitmapSource? full = _store.LoadRenderedImage(Record);
            if (full == null) return null;
            const double w = 160;
            // Scales to a 160-pixel width and keeps the aspect ratio. For example, 1920×1080 gives
            // a scale of about 0.083, which makes a 160×90 thumbnail.
            double scale = w / full.PixelWidth;
            var t = new TransformedBitmap(full, new ScaleTransform(scale, scale));
            // Frozen so a bitmap built on a pool thread can be used by the UI thread.
            t.Freeze();
            return t;
        }
        catch { return null; }
    }
}
