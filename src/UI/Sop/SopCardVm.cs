using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using MelbeNor.Persistence;

namespace MelbeNor.UI.Sop;

/// <summary>
/// One SOP in the tour list: its name, step count, last change, sync state and a thumbnail of its
/// first screenshot. The thumbnail is decoded on a pool thread the first time the card is bound.
/// </summary>
internal sealed partial class SopCardVm : ObservableObject
{
    private readonly ITourLocalStore _store;
    private BitmapSource? _thumbnail;
    private bool _thumbnailRequested;

    public SopCardVm(TourLocalMetadata meta, ITourLocalStore store)
    {
        Meta = meta;
        _store = store;
    }

    public TourLocalMetadata Meta { get; }

    [ObservableProperty]
    private bool _isSelected;

    public string Name => Meta.Name;

    /// <summary>The same rule as the composer: a server id and no local edit since the upload.</summary>
    public bool IsSynced => Meta.OdooTourId is not null && !Meta.NeedsSync;

    public string SyncLabel => IsSynced ? "Synced" : "Not synced";

    public string StepsLabel => $"{Meta.Steps.Count} {(Meta.Steps.Count == 1 ? "step" : "steps")}";

    public string DateLabel => GalleryFormat.TimeLabel(Meta.LastModifiedAt.LocalDateTime);

    public string TagsLabel => string.Join(", ", Meta.Tags?.Select(t => t.Name) ?? []);

    public BitmapSource? Thumbnail
    {
        get
        {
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
        var shot = Meta.Shots.FirstOrDefault(s => s.KindRaw != "section");
        if (shot is null) return;
        _thumbnail = await Task.Run(() => Decode(_store.GetShotThumbnailBytes(Meta.Id, shot.Id)));
        if (_thumbnail is not null) OnPropertyChanged(nameof(Thumbnail));
    }

    private static BitmapSource? Decode(byte[]? bytes)
    {
        if (bytes is null) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            var b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = ms;
            b.DecodePixelWidth = 320;
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit();
            // Frozen, so the bitmap made on a pool thread can be shown by the UI thread.
            b.Freeze();
            return b;
        }
        catch
        {
            return null;
        }
    }
}
