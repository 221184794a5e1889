using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.AI;

/// <summary>
/// Drafts a caption for a screenshot through the connected Odoo database.
///
/// The prompt, which model runs it, and the key all live on the server, so there
/// is nothing for the operator to configure or paste. A key found in an older
/// MelbeNor is erased when this one starts.
/// </summary>
internal sealed class AIDescriptionService
{
    /// <summary>The longest side the image needs before the model reads it.</summary>
    internal const int MaxSide = 1568;

    /// <summary>How long a known answer about caption availability is trusted.</summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>How long the editor will watch for a draft before giving up.</summary>
    internal static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(15);

    private readonly ISettingsStore _settings;
    private readonly IOdooApiClient _api;
    private readonly ILogger<AIDescriptionService> _logger;

    /// <summary>What the database last said. Null until asked.</summary>
    private bool? _available;
    /// <summary>
    /// MinValue makes any first comparison stale. _available is null until then anyway.
    /// </summary>
    private DateTime _checkedAt = DateTime.MinValue;

    public AIDescriptionService(
        ISettingsStore settings,
        ICredentialStore credentials,
        IOdooApiClient api,
        ILogger<AIDescriptionService> logger)
    {
        _settings = settings;
        _api = api;
        _logger = logger;

        // The key used to sit on this computer and bill the operator's own account.
        RemoveLegacyKey(settings, credentials, logger);
    }

    internal bool IsEnabled => _settings.AiDescriptionsEnabled() && _api.IsConfigured;

    /// <summary>
    /// Reads and remembers whether the database offers captions.
    /// <para>
    /// A failure is remembered as unavailable rather than retried on every edit,
    /// because the editor asks this when it opens.
    /// </para>
    /// </summary>
    private async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        // True and false answers are both reused for 15 minutes.
        if (_available is { } known && DateTime.UtcNow - _checkedAt < RecheckInterval)
            return known;

        bool value;
        try
        {
            // A server that leaves the flag out is read as not offering captions.
            value = (await _api.GetConfigAsync(ct)).AiCaptions ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read caption availability");
            value = false;
        }

        Remember(value);
        return value;
    }

    /// <summary>
    /// The database's caption for a screenshot, or null when captions are off, not offered, or
    /// not back within <see cref="TimeLimit"/>.
    /// </summary>
    internal async Task<string?> DescribeAsync(byte[] png, CancellationToken ct = default)
    {
        if (!IsEnabled || !await IsAvailableAsync(ct)) return null;

        var decoder = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var b64 = Convert.ToBase64String(EncodeForCaption(decoder.Frames[0]));

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeLimit);
        try
        {
            return (await _api.GetCaptionAsync(b64, limit.Token)).Caption;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogInformation("No caption within {Seconds} s", TimeLimit.TotalSeconds);
            return null;
        }
    }

    private void Remember(bool value)
    {
        _available = value;
        _checkedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Full-size screenshots are several megabytes of pixels. JPEG keeps them small
    /// enough to upload after a capture, and the caption is only a suggestion, so
    /// nothing is lost for the operator.
    /// </summary>
    internal static byte[] EncodeForCaption(BitmapSource src)
    {
        BitmapSource image = src;
        var longest = Math.Max(src.PixelWidth, src.PixelHeight);
        if (longest > MaxSide)
        {
            // Example: 3840×2160 gives scale 1568/3840 ≈ 0.408, so the result is 1568×882.
            var scale = (double)MaxSide / longest;
            image = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        }

        // Quality 80 out of 100.
        var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Erases an AI key an earlier release saved on this computer, both from the
    /// credential store and from the settings.
    /// </summary>
    internal static void RemoveLegacyKey(ISettingsStore settings, ICredentialStore credentials, ILogger logger)
    {
        try
        {
            // Only writes when a key exists, so an already clean machine sees no writes.
            if (!string.IsNullOrEmpty(credentials.GetAnthropicApiKey()))
                credentials.SetAnthropicApiKey(null);

            if (settings.GetString("anthropic_api_key") is not null)
                settings.Set("anthropic_api_key", null);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not erase the old AI key");
        }
    }
}
