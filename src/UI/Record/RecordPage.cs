/*
 * Loads the latest recordings from the store on a worker thread, wraps each as a card projection
 * and publishes them as a view grouped by date label, together with the store's total. Refresh is
 * fire-and-forget: the constructor calls it, and so do Trim and Delete after they act, and load
 * failures are only logged. The tile commands act on the file behind a card and log any errors
 * they catch. Cards format their labels on demand and load their thumbnail once, on first read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.Recording;
using Microsoft.Extensions.Logging;

namespace MelbeNor.UI.Record;

/// <summary>View-model for the recordings gallery: gallery query, totals, and tile actions.</summary>
internal sealed partial class RecordViewModel : ObservableObject
{
    private readonly RecordingStore _store;
    private readonly ILogger<RecordViewModel> _logger;

    [ObservableProperty]
    private ICollectionView? _recordings;

    [ObservableProperty]
    private bool _isEmpty = true;

    [ObservableProperty]
    private int _total;

    internal RecordViewModel(RecordingStore store, ILogger<RecordViewModel> logger)
    {
        _store = store;
        _logger = logger;
        // Returns before the load finishes, so the properties keep their defaults (empty, zero)
        // until the background refresh assigns them.
        Refresh();
    }

    /// <summary>Sync entry point for the constructor and the post-action callers; delegates to the async
    /// variant, which does the index lookup on a worker thread.</summary>
    internal void Refresh() => _ = RefreshAsync();

    private async Task RefreshAsync()
    {
        try
        {
            // IsEmpty below follows this total, not the number of records returned for the
            // preview.
            var (records, total) = await Task.Run(() => _store.GetLatest(GalleryFormat.PreviewLimit));
            // Marshal to UI thread only for the collection/property assignments. Grouping
            // happens inside the ListCollectionView construction which is otherwise cheap.
            App.CaldafenApp.Current?.Dispatcher.Invoke(() =>
            {
                // ListCollectionView wraps the list directly; a group is
                // built for each distinct DateGroup string, so cards with the same label share one
                // header.
                var view = new ListCollectionView(records.Select(r => new RecordingCardVm(r)).ToList());
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RecordingCardVm.DateGroup)));
                Recordings = view;
                Total = total;
                // If the application instance is null, the dispatcher call is skipped and none of
                // these assignments happen.
                IsEmpty = total == 0;
            });
        }
        catch (Exception ex)
        {
            // On failure the previously assigned view and totals stay in place.
            _logger.LogWarning(ex, "Failed to refresh recordings gallery");
        }
    }

    [RelayCommand]
    private void OpenFolder() =>
        GalleryFormat.OpenFolder(_store.Directory);

    [RelayCommand]
    private void Play(RecordingCardVm? card)
    {
        // A missing file makes the command return silently, without logging.
        if (card is null || !File.Exists(card.FilePath))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(card.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open recording {Path}", card.FilePath);
        }
    }

    [RelayCommand]
    private void Reveal(RecordingCardVm? card)
    {
        if (card is null || !File.Exists(card.FilePath))
            return;
        try
        {
            // The path is quoted so paths containing spaces stay one argument; /select opens the
            // containing folder with the file highlighted.
            Process.Start("explorer.exe", $"/select,\"{card.FilePath}\"");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to reveal recording {Path}", card.FilePath);
        }
    }

    [RelayCommand]
    private void Trim(RecordingCardVm? card)
    {
        if (card is null || !File.Exists(card.FilePath))
            return;
        try
        {
            // A null duration is passed as 0. ShowDialog blocks until the editor closes, so the
            // refresh only runs after that.
            new TrimEditorWindow(card.FilePath, card.DurationSeconds ?? 0).ShowDialog();
            Refresh(); // pick up any new outputs the editor wrote
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open trim editor for {Path}", card.FilePath);
        }
    }

    [RelayCommand]
    private void Copy(RecordingCardVm? card)
    {
        if (card is null || !File.Exists(card.FilePath))
            return;
        try
        {
            // Placing the path as a file drop list lets the recording itself be pasted elsewhere,
            // not its path as text.
            Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { card.FilePath });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy recording {Path}", card.FilePath);
        }
    }

    [RelayCommand]
    private void Delete(RecordingCardVm? card)
    {
        if (card is null)
            return;
        // Only OK proceeds; Cancel or closing the box leaves the file and the gallery unchanged.
        if (MessageBox.Show($"Delete \"{card.FileName}\"? This cannot be undone.", "Delete recording",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        _store.Delete(card.FilePath);
        Refresh();
    }
}

/// <summary>Projection of a <see cref="RecordingRecord"/> for a gallery card.</summary>
internal sealed class RecordingCardVm
{
    private readonly RecordingRecord _r;
    private BitmapSource? _thumbnail;
    /// <summary>
    /// Kept separate from _thumbnail so that a missing or unreadable thumbnail is not retried on
    /// every binding read.
    /// </summary>
    private bool _thumbnailLoaded;

    public RecordingCardVm(RecordingRecord r) => _r = r;

    public string FilePath => _r.FilePath;

    public string FileName => _r.FileName;

    public string Title => GalleryFormat.CardTitle(_r.FileName);

    public string DateGroup => GalleryFormat.DateGroup(_r.CreatedAt);

    public string FormatBadge => _r.Format.ToUpperInvariant();

    /// <summary>
    /// The match is case-sensitive, so only these lowercase format strings count as video.
    /// </summary>
    public bool IsVideo => _r.Format is "mp4" or "webm" or "mov";

    public double? DurationSeconds => _r.DurationSeconds;

    /// <summary>
    /// For example, 125.4 s gives 2 minutes and 125.4 % 60 = 5.4, truncated to 5, which yields
    /// "2:05". A null or non-positive duration gives an empty label.
    /// </summary>
    public string DurationLabel => _r.DurationSeconds is > 0
        ? $"{(int)(_r.DurationSeconds.Value / 60)}:{(int)(_r.DurationSeconds.Value % 60):00}"
        : string.Empty;

    /// <summary>
    /// For example, 524288 bytes gives "512 KB", and 1572864 bytes gives "1.5 MB". Exactly 1048576
    /// bytes falls into the MB branch as "1 MB".
    /// </summary>
    public string SizeLabel => _r.SizeBytes < 1024 * 1024
        ? $"{_r.SizeBytes / 1024.0:0} KB"
        : $"{_r.SizeBytes / (1024.0 * 1024.0):0.#} MB";

    public string SubtitleLabel
    {
        get
        {
            var parts = new List<string>(4);
            // The duration is added only when it is non-empty, so no leading separator appears. A
            // typical result is "2:05 · MP4 · 1.5 MB · " followed by the time label.
            if (DurationLabel.Length > 0) parts.Add(DurationLabel);
            parts.Add(FormatBadge);
            parts.Add(SizeLabel);
            parts.Add(TimeLabel);
            return string.Join(" · ", parts);
        }
    }

    public string TimeLabel => GalleryFormat.TimeLabel(_r.CreatedAt);

    public BitmapSource? Thumbnail
    {
        get
        {
            if (_thumbnailLoaded)
                return _thumbnail;
            _thumbnailLoaded = true;
            if (_r.ThumbnailPath is null || !File.Exists(_r.ThumbnailPath))
                return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit so the file is not held open
                // afterwards. Freeze then makes the bitmap read-only, so it can be used from other
                // threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_r.ThumbnailPath);
                bmp.EndInit();
                bmp.Freeze();
                _thumbnail = bmp;
            }
            catch
            {
                // Bad thumbnail file — leave the thumbnail empty.
            }
            return _thumbnail;
        }
    }
}
