using MelbeNor.App;
using MelbeNor.Core;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Network;
using MelbeNor.UI.Sop;
using MelbeNor.Utilities;

namespace MelbeNor.Tests.Core;

public class StartupArbiterTests
{
    [Fact]
    public void Decide_picks_the_mode_in_the_documented_order()
    {
        // Relative, as Explorer's paths never start with '/', which marks a switch.
        var file = Guid.NewGuid() + ".foxtour";
        File.WriteAllText(file, "x");
        try
        {
            Assert.Equal(StartupMode.ProtocolActivation, StartupArbiter.Decide(["chrome-extension://abc/", "caldafen-desktop://auth-callback?code=1"]));
            Assert.Equal(StartupMode.FileOpen, StartupArbiter.Decide(["--service", file]));
            Assert.Equal(StartupMode.NativeMessagingHost, StartupArbiter.Decide(["chrome-extension://abc/", "--parent-window=0"]));
            Assert.Equal(StartupMode.NativeMessagingHost, StartupArbiter.Decide(["moz-extension://abc/"]));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void A_tour_path_that_does_not_exist_is_not_openable()
    {
        Assert.Null(StartupArbiter.TryGetOpenablePath([Path.Combine(Path.GetTempPath(), "missing.foxtour"), "/x.selvafen"]));
    }
}

public class UpdateChannelsTests
{
    [Fact]
    public void The_server_gates_preview_and_the_saved_choice_picks_within_it()
    {
        Assert.Equal(UpdateChannelState.Default, UpdateChannels.Resolve(new UpdateChannelResponse("preview", false), "preview"));
        Assert.Equal(UpdateChannel.Preview, UpdateChannels.Resolve(new UpdateChannelResponse("preview", true), null).Channel);
        Assert.Equal(UpdateChannel.Stable, UpdateChannels.Resolve(new UpdateChannelResponse("preview", true), "stable").Channel);
        Assert.Equal(UpdateChannelState.Default, UpdateChannels.Resolve(null, "preview"));
    }
}

public class HotkeyActionMetaTests
{
    [Fact]
    public void ConflictFor_finds_the_other_action_on_the_combo_and_never_an_empty_one()
    {
        var all = Enum.GetValues<HotkeyAction>();
        string? Saved(string key) => key == "sc.Record Screen" ? "Ctrl+Shift+1" : null;

        Assert.Equal(HotkeyAction.CaptureFullscreen, HotkeyActionMeta.ConflictFor(all, "ctrl+shift+6", "sc.Capture Area", Saved));
        Assert.Equal(HotkeyAction.RecordScreen, HotkeyActionMeta.ConflictFor(all, "Ctrl+Shift+1", "sc.Capture Area", Saved));
        Assert.Null(HotkeyActionMeta.ConflictFor(all, "Ctrl+Shift+9", "sc.Capture Area", Saved));
        Assert.Null(HotkeyActionMeta.ConflictFor(all, "Ctrl+Shift+6", "sc.Capture Fullscreen", Saved));
        Assert.Null(HotkeyActionMeta.ConflictFor(all, "", "sc.Capture Area", Saved));
    }
}

public class TrackingStateTests
{
    [Fact]
    public void An_adopted_paused_session_holds_its_time_until_resumed_and_stop_clears_it()
    {
        var state = new TrackingState();
        var start = DateTimeOffset.UtcNow.AddMinutes(-40);
        state.AdoptSession(7, 1, null, "P", "", start, start.AddMinutes(20), TimeSpan.FromMinutes(5));

        Assert.True(state.IsPaused);
        Assert.Equal(TimeSpan.FromMinutes(15), state.ElapsedTime);
        state.Pause();
        Assert.Equal(TimeSpan.FromMinutes(15), state.ElapsedTime);

        state.Resume();
        Assert.False(state.IsPaused);
        Assert.InRange(state.ElapsedTime.TotalMinutes, 14.9, 15.1);

        state.StopTracking();
        Assert.Equal(TimeSpan.Zero, state.ElapsedTime);
        Assert.Equal("00:00", state.ElapsedFormatted);
    }
}

public class CategoryTreeBuilderTests
{
    private static readonly TourCategory[] Categories =
    [
        new(1, "Sales", null), new(2, "Quotes", 1), new(3, "Invoices", 1), new(4, "HR", null),
    ];

    [Fact]
    public void A_search_keeps_matching_children_under_their_expanded_parent()
    {
        var rows = CategoryTreeBuilder.BuildVisibleRows(Categories, "quo", []);

        Assert.Null(rows[0].Category);
        Assert.Equal(["Sales", "Quotes"], rows.Skip(1).Select(r => r.Category!.Name));
        Assert.True(rows[1].IsExpanded && rows[1].HasChildren && rows[2].IsChild);
    }

    [Fact]
    public void Without_a_search_only_saved_expanded_parents_show_children()
    {
        var rows = CategoryTreeBuilder.BuildVisibleRows(Categories, "", [1]);

        Assert.Equal(["Sales", "Quotes", "Invoices", "HR"], rows.Skip(1).Select(r => r.Category!.Name));
    }
}
