using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Core.Terms;

/// <summary>
/// Tracks the user's T&amp;C acceptance and escrows it server-side: local record (settings store)
/// first, then a one-time upload of the accepted version; a connection change retries a pending
/// record. Failures are retried on the next call — never surfaced to the user.
/// </summary>
internal sealed class TermsService
{
    private readonly ISettingsStore _settings;
    private readonly IOdooApiClient _api;
    private readonly ILogger<TermsService> _logger;
    /// <summary>
    /// 1 while an upload is in flight, 0 otherwise; changed only through Interlocked so overlapping
    /// calls cannot both send.
    /// </summary>
    private int _syncing;

    public TermsService(ISettingsStore settings, IOdooApiClient api, ILogger<TermsService> logger)
    {
        _settings = settings;
        _api = api;
        _logger = logger;
        // A connection change re-attempts an escrow that failed earlier.
        _settings.ConnectionChanged += () => _ = SyncIfNeededAsync();
    }

    /// <summary>True until the user accepts the current terms version.</summary>
    public bool NeedsAcceptance => _settings.GetInt("terms_accepted_version", 0) < TermsContent.Version;

    public void RecordAcceptance()
    {
        // Saved before the upload starts, so acceptance counts locally even when the server cannot
        // be reached.
        _settings.Set("terms_accepted_version", TermsContent.Version);
        _settings.Save();
        _ = SyncIfNeededAsync();
    }

    /// <summary>
    /// Pushes a pending acceptance record. No-op when nothing is pending or the API is not
    /// configured yet — re-invoked on every connection change until it succeeds.
    /// </summary>
    public async Task SyncIfNeededAsync()
    {
        var accepted = _settings.GetInt("terms_accepted_version", 0);
        // Nothing is sent until the current version has been accepted, even if an older one was.
        if (accepted < TermsContent.Version) return;
        // Once a version is marked as sent, later calls stop here, so each version is uploaded at
        // most once after success.
        if (_settings.GetInt("terms_synced_version", 0) >= accepted) return;
        if (!_api.IsConfigured) return;
        // A call arriving during an upload returns at once instead of waiting, leaving the running
        // one to finish.
        if (Interlocked.Exchange(ref _syncing, 1) == 1) return;

        try
        {
            await _api.AcceptTermsAsync(accepted, "capture_terms", "capture_windows");
            // The synced marker is written only after the server call returns, so a failed call
            // leaves the record pending for a later retry.
            _settings.Set("terms_synced_version", accepted);
            _settings.Save();
            _logger.LogInformation("T&C v{Version} acceptance synced to server", accepted);
        }
        catch (Exception ex)
        {
            // Retried on the next connection change — never user-blocking.
            _logger.LogInformation(ex, "T&C sync deferred");
        }
        finally
        {
            // Cleared in finally so a failed attempt does not block every later retry.
            Interlocked.Exchange(ref _syncing, 0);
        }
    }
}
