using MelbeNor.Network;
using MelbeNor.Persistence;

namespace MelbeNor.Tests.Persistence;

public class SettingsStoreTests
{
    [Fact]
    public void Settings_survive_a_new_instance_and_raise_their_events()
    {
        using var dir = new TempDir();
        var store = new SettingsStore(dir["settings.json"]);
        var changed = new List<string>();
        var connection = 0;
        store.SettingChanged += changed.Add;
        store.ConnectionChanged += () => connection++;

        store.ServerUrl = "https://odoo.test";
        store.ConnectedUserName = "Ana";
        store.Set("sc.Capture Area", "Ctrl+Shift+2");
        store.Set("general.menuBarIcon", false);
        store.Set("drawings_last_project_id", 12);

        Assert.Equal(2, connection);
        Assert.Contains("sc.Capture Area", changed);
        var again = new SettingsStore(dir["settings.json"]);
        Assert.Equal("https://odoo.test", again.ServerUrl);
        Assert.True(again.IsConfigured);
        Assert.Equal("Ctrl+Shift+2", again.GetString("sc.Capture Area"));
        Assert.False(again.GetBool("general.menuBarIcon", true));
        Assert.Equal(12, again.DrawingsLastProjectId());
        Assert.Equal(1000, again.DrawingsStorageCapMb());
        Assert.Null(again.CaptureOcrLanguage());
    }

    [Fact]
    public void Setting_null_removes_a_key_and_another_process_write_is_read_and_kept()
    {
        using var dir = new TempDir();
        var mine = new SettingsStore(dir["settings.json"]);
        mine.Set("auth.pkce.state", "abc");
        mine.Set("auth.pkce.state", (string?)null);
        Assert.Null(mine.GetString("auth.pkce.state"));
        Assert.Equal("dflt", mine.GetString("auth.pkce.state", "dflt"));

        Thread.Sleep(20);
        new SettingsStore(dir["settings.json"]).Database = "prod";
        Assert.Equal("prod", mine.Database);
        new SettingsStore(dir["settings.json"]).ConnectedUserName = "Ana";
        mine.Set("general.menuBarIcon", false);
        Assert.Equal("Ana", new SettingsStore(dir["settings.json"]).ConnectedUserName);
    }
}

public class PendingDataStoreTests
{
    [Fact]
    public async Task Queues_drain_first_in_first_out_at_most_the_count_asked_and_survive_a_restart()
    {
        using var dir = new TempDir();
        var store = new PendingDataStore(dir.Path);
        await store.AppendActivitiesAsync(Enumerable.Range(1, 3).Select(i =>
            new ActivityEntry("App" + i, "Win", null, null, null, 1, 2, "2026-01-01T00:00:00Z", null)));
        await store.AppendScreenshotAsync(new ScreenshotUploadRequest("s1", "t", "c", "AAAA"));

        var first = await store.DrainActivitiesAsync(2);
        Assert.Contains("\"app_name\": \"App3\"", File.ReadAllText(dir["activities.json"]).Replace("\"app_name\":\"", "\"app_name\": \""));
        var rest = await new PendingDataStore(dir.Path).DrainActivitiesAsync(50);

        Assert.Equal(["App1", "App2"], first.Select(a => a.AppName));
        Assert.Equal(["App3"], rest.Select(a => a.AppName));
        Assert.Empty(await store.DrainActivitiesAsync());
        Assert.Equal("s1", Assert.Single(await store.DrainScreenshotsAsync()).SessionLocalId);
    }
}
