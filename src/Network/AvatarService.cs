using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// The current user's profile picture from Odoo. It survives restarts, so the avatar is on
/// screen immediately rather than flashing the initial-letter fallback once at boot until the
/// network answers. The fetch swaps the cached image once one arrives.
/// </summary>
sealed class AvatarService
{
    readonly IOdooApiClient _api;
    readonly ILogger<AvatarService> _logger;
    readonly string _cachePath;

    public BitmapImage Image { get; private set; }

    /// <summary>Raised on the caller's thread — subscribers marshal onto the Dispatcher.</summary>
    public event Action Changed;

    public AvatarService(IOdooApiClient api, ILogger<AvatarService> logger)
    {
        _api = api;
        _logger = logger;
        // The LOCALAPPDATA variable is read first; the special-folder lookup is used only when it
        // is unset.
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _cachePath = Path.Combine(localAppData, "MelbeNor", "avatar.img");
        // A missing or unreadable cache leaves Image null, which shows the initials fallback until
        // RefreshAsync stores an image.
        try
        {
            if (File.Exists(_cachePath))
            {
                Image = Decode(File.ReadAllBytes(_cachePath));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cached avatar unreadable");
        }
    }

    public async Task RefreshAsync()
    {
        try
        {
            // ConfigureAwait(false) means Store and the Changed event may run on a thread-pool
            // thread.
            var data = await _api.GetAvatarAsync().ConfigureAwait(false);
            Store(data);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("Avatar fetch failed: {Message}", ex.Message);
        }
    }

    /// <summary>Sign out drops both the image and the cache, so the next account starts clean.</summary>
    public void Clear() => Store(null);

    void Store(byte[] data)
    {
        // The image is decoded before any file work, so bytes that fail to decode delete the cache
        // instead of overwriting it with something the next start cannot show.
        var decoded = data == null ? null : Decode(data);
        try
        {
            if (decoded != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                File.WriteAllBytes(_cachePath, data!);
            }
            else if (File.Exists(_cachePath))
            {
                File.Delete(_cachePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Avatar cache write failed");
        }

        // Image and Changed follow the decode result even when the cache write or delete failed.
        Image = decoded;
        Changed?.Invoke();
    }

    static BitmapImage Decode(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad; // decode now, release the stream
            img.StreamSource = stream;
            img.EndInit();
            // Freezing makes the bitmap usable from other threads, which matters because
            // RefreshAsync may finish off the UI thread.
            img.Freeze();
            return img;
        }
        catch
        {
            return null; // not a decodable image — fall back to the initials
        }
    }
}
