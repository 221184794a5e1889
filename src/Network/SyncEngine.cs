using MelbeNor.Persistence;
using MelbeNor.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelbeNor.Network;

/// <summary>
/// Sends what waits on this PC. In the background, every ActivitySyncIntervalSeconds while
/// connected, it drains the activity and screenshot queues into their uploads (putting back what
/// the server did not take) and retries the SOPs still waiting for their first upload. On demand
/// it uploads one SOP.
/// </summary>
internal sealed class SyncEngine : BackgroundService
{
    private readonly IOdooApiClient _api;
    private readonly ITourLocalStore _tours;
    private readonly IPendingDataStore _pending;
    private readonly ISettingsStore _settings;
    private readonly SopFileSync _files;
    private readonly ILogger<SyncEngine> _logger;

    public SyncEngine(IOdooApiClient api, ITourLocalStore tours, IPendingDataStore pending, ISettingsStore settings,
        SopFileSync files, ILogger<SyncEngine> logger)
    {
        _api = api;
        _tours = tours;
        _pending = pending;
        _settings = settings;
        _files = files;
        _logger = logger;
    }

    /// <summary>Pushes one SOP and records its server id. Null on success, else what to tell the user.</summary>
    public async Task<string?> UploadTourAsync(string localTourId)
    {
        var gate = TourPushService.LockFor(localTourId);
        await gate.WaitAsync();
        try
        {
            var meta = await _tours.LoadMetadataAsync(localTourId);
            if (meta is null) return "This SOP is no longer on this computer.";
            var result = await TourPushService.PushAsync(_api, _tours, localTourId, meta.OdooTourId, false, default, _files);
            await _tours.MarkUploadedAsync(localTourId, result.Response.TourId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Upload of SOP {Id} failed", localTourId);
            return UserFacingError.Describe(ex, "Couldn't upload the SOP");
        }
        finally
        {
            gate.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.ActivitySyncIntervalSeconds)), stoppingToken);
                if (_api.IsConfigured) await SyncOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogInformation(ex, "Background sync pass failed");
            }
        }
    }

    private async Task SyncOnceAsync(CancellationToken ct)
    {
        var activities = await _pending.DrainActivitiesAsync();
        if (activities.Count > 0)
        {
            try
            {
                await _api.UploadActivitiesAsync(activities, ct);
            }
            catch
            {
                await _pending.AppendActivitiesAsync(activities);
                throw;
            }
        }

        var screenshots = await _pending.DrainScreenshotsAsync();
        for (var i = 0; i < screenshots.Count; i++)
        {
            try
            {
                await _api.UploadScreenshotAsync(screenshots[i], ct);
            }
            catch
            {
                foreach (var unsent in screenshots.Skip(i)) await _pending.AppendScreenshotAsync(unsent);
                throw;
            }
        }

        foreach (var tour in await _tours.GetPendingUploadsAsync())
            if (await UploadTourAsync(tour.Id) is { } error)
                _logger.LogInformation("SOP {Id} still waiting: {Error}", tour.Id, error);
    }
}
