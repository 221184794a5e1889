using MelbeNor.Capture;
using MelbeNor.Core;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelbeNor.Tests.Core;

[Collection(ProcessEnvironment.Name)]
public sealed class TimeTrackingTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task The_timer_starts_and_stops_a_server_session_and_adopts_one_paused_elsewhere()
    {
        var (_, _, api) = await server.SignInAsync();
        var state = new TrackingState();
        var controller = new TimeTrackingController(api, state, NullLogger<TimeTrackingController>.Instance);
        var changes = 0;
        controller.TimerChanged += () => changes++;

        await controller.StartAsync(2, 21, "Tower A", "Site survey");
        Assert.True(state.IsTracking);
        Assert.Equal(state.SessionId, (await api.GetActiveSessionAsync()).Session!.SessionId);
        await controller.StopAsync();
        Assert.False(state.IsTracking);
        Assert.Null((await api.GetActiveSessionAsync()).Session);
        Assert.Equal(2, changes);

        // Elsewhere (the browser): a session is started and paused.
        var elsewhere = await api.StartSessionAsync(1, 11);
        await api.PauseSessionAsync(elsewhere.SessionId);
        await controller.ReconcileAsync();
        Assert.Equal((elsewhere.SessionId, true, "Internal", "Meetings"), (state.SessionId, state.IsPaused, state.ProjectName, state.TaskName));
        var frozen = state.ElapsedTime;
        await Task.Delay(50);
        Assert.Equal(frozen, state.ElapsedTime);
        await controller.ReconcileAsync();
        Assert.Equal(3, changes);

        // Starting here while it runs elsewhere follows that session instead of a second one.
        await api.PauseSessionAsync(elsewhere.SessionId, "resume");
        await controller.StartAsync(2, null, "Tower A", "");
        Assert.Equal((elsewhere.SessionId, false), (state.SessionId, state.IsPaused));
        await api.StopSessionAsync(elsewhere.SessionId);
        await controller.ReconcileAsync();
        Assert.False(state.IsTracking);
    }

    [Fact]
    public async Task While_the_timer_runs_app_switches_and_screenshots_fill_the_pending_queue()
    {
        using var dir = new TempDir();
        var pending = new PendingDataStore(dir.Path);
        var settings = new SettingsStore(dir["settings.json"]);
        var state = new TrackingState();
        var apps = new ForegroundAppTracker(pending, state, settings, NullLogger<ForegroundAppTracker>.Instance);
        var capture = new ScheduledCaptureService(null!, pending, state, settings, null!, apps, NullLogger<ScheduledCaptureService>.Instance);
        var switched = new List<AppEntry>();
        apps.AppSwitched += (_, e) => switched.Add(e);
        var t0 = DateTimeOffset.Parse("2026-12-15T08:00:00Z");

        apps.Observe(("Excel", "Budget", "excel"), t0);
        apps.Observe(("Word", "Memo", "winword"), t0.AddSeconds(30));
        await capture.QueueAsync([0xFF, 0xD8, 1]);
        Assert.Empty(await pending.DrainActivitiesAsync());
        Assert.Empty(await pending.DrainScreenshotsAsync());

        state.StartTracking(77, null, null, "", "");
        apps.Observe(("Word", "Memo", "winword"), t0.AddSeconds(40));
        apps.Observe(("Excel", "Budget", "excel"), t0.AddSeconds(90));
        await capture.QueueAsync([0xFF, 0xD8, 55]);
        state.Pause();
        await capture.QueueAsync([0xFF, 0xD8, 2]);
        await Task.Delay(100);

        Assert.Equal(["Excel", "Word"], switched.Select(s => s.AppName));
        var row = Assert.Single(await pending.DrainActivitiesAsync());
        Assert.Equal(("Word", 60.0, "2026-12-15T08:00:30Z", "2026-12-15T08:01:30Z"), (row.AppName, row.WallSeconds, row.StartedAt, row.EndedAt));
        var shot = Assert.Single(await pending.DrainScreenshotsAsync());
        Assert.Equal(("77", Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 55 })), (shot.SessionLocalId, shot.ImageB64));
        Assert.Equal("Excel", state.CurrentAppName);
    }
}
