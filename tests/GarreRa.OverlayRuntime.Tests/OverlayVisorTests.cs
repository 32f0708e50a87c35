/*
 * Exercises the overlay's pure rules without a window. A paging tracker cues visible members who
 * change and queues the pages of hidden ones. Shards get region labels and are grouped. The own
 * health ring has its own conditions, and open or close commands follow from game and foreground
 * state. Box sizes and marquee timing come from the visor drawing, and the scene builder turns a
 * workspace and roster into counts, member states and the own row's health. Each test feeds fixed
 * inputs and a fixed clock and checks the returned values.
 */
using GarreRa.Desktop;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>The in-game information overlay's pure rules: the visor's scene, roster paging cues, shard labels and the own health ring.</summary>
public sealed class OverlayVisorTests
{
    /// <summary>
    /// A fixed base time, so every cue and hold below is measured from known instants.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a roster entry for Observe with the given shard and live status. The three flags are
    /// passed unchanged in every call here.
    /// </summary>
    private static (PlayerRow, bool, bool, bool) Member(string name, string shard, string live = "InGame") =>
        (new PlayerRow(name) { SharedLiveStatusValue = live, ServerShard = shard }, false, false, true);

    [Fact]
    public void A_visible_member_who_changes_is_cued_and_a_hidden_one_moving_to_a_station_waits_for_its_page()
    {
        var tracker = new OverlayMemberPagingTracker();
        var visible = new HashSet<string> { "Ana" };
        tracker.Observe([Member("Ana", "pub_euw1b_1_001"), Member("Bo", "pub_euw1b_1_001")], visible, true, T0);
        // The first frame is the baseline: nothing cues.
        Assert.Null(tracker.CueStartedAt("Ana", T0));

        var later = T0.AddSeconds(1);
        // Ana is in the visible set and changes shard, so she is cued from this frame. Bo is
        // outside the set and moves to InStation, so he is only queued by page.
        tracker.Observe([Member("Ana", "pub_usw2a_2_004"), Member("Bo", "pub_euw1b_1_001", "InStation")], visible, true, later);
        Assert.Equal(later, tracker.CueStartedAt("Ana", later));
        // The cue has ended by 2.8 s after it began.
        Assert.Null(tracker.CueStartedAt("Ana", later.AddMilliseconds(2800)));
        // One second into the cue, the hold asks for 2200 ms more. The hold therefore lasts until
        // 3.2 s after the cue began, longer than the cue itself.
        Assert.True(tracker.TryHold(["Ana"], later.AddSeconds(1), out var wait));
        Assert.Equal(TimeSpan.FromMilliseconds(2200), wait);

        // Names map to roster pages. With page 0 showing, only Bo's page 1 is pending, and taking
        // the jump clears it.
        var pages = new Dictionary<string, int> { ["Ana"] = 0, ["Bo"] = 1 };
        Assert.Equal([1], tracker.PendingPages(pages, 0));
        Assert.True(tracker.TryTakeJump(pages, 0, later, out var page));
        Assert.Equal(1, page);
        Assert.Empty(tracker.PendingPages(pages, 0));
    }

    [Fact]
    public void A_member_whose_realtime_state_is_unknown_or_missing_never_cues()
    {
        var tracker = new OverlayMemberPagingTracker();
        var visible = new HashSet<string> { "Ana" };
        tracker.Observe([Member("Ana", "pub_euw1b_1_001")], visible, true, T0);
        // This row has no shared live status, so the shard change alone does not cue.
        tracker.Observe([(new PlayerRow("Ana") { ServerShard = "pub_usw2a_2_004" }, false, false, true)], visible, true, T0.AddSeconds(1));
        Assert.Null(tracker.CueStartedAt("Ana", T0.AddSeconds(1)));
        // The realtime state is flagged unknown, so moving back to the first shard does not cue
        // either.
        tracker.Observe([(new PlayerRow("Ana") { SharedLiveStatusValue = "InGame", ServerShard = "pub_euw1b_1_001", RealtimeStateUnknown = true }, false, false, true)], visible, true, T0.AddSeconds(2));
        Assert.Null(tracker.CueStartedAt("Ana", T0.AddSeconds(2)));
    }

    [Fact]
    public void Shards_are_labelled_by_region_and_grouped_with_the_own_shard_first()
    {
        // The region comes from the shard's second part and the number from its last part. The
        // boolean picks the label's language, and the pub prefix matches regardless of case. Text
        // that is not a shard gives null.
        Assert.Equal("欧服 #090", OverlayShardPresentation.Label("pub_euw1b_9586424_090", true));
        Assert.Equal("US #004", OverlayShardPresentation.Label("PUB_usw2a_2_004", false));
        Assert.Null(OverlayShardPresentation.Label("not a shard", false));

        // The two copies of the same shard merge into one group with a count of 2, and the own
        // shard comes first. The bare region code becomes a region:eu group, and unreadable text
        // is left out.
        var groups = OverlayShardPresentation.Group(
            [("pub_usw2a_2_004", "en"), ("pub_euw1b_9586424_090", "en"), ("pub_euw1b_9586424_090", "en"), ("eu", "en"), ("???", "en")],
            "pub_usw2a_2_004", false);
        Assert.Equal(["pub_usw2a_2_004", "pub_euw1b_9586424_090", "region:eu"], groups.Select(g => g.Id));
        Assert.True(groups[0].IsOwn);
        Assert.Equal(2, groups[1].Count);
    }

    [Fact]
    public void The_own_health_ring_shows_only_with_a_reading_the_team_panel_and_a_self_row_carrying_vitals()
    {
        // SelfRing takes four arguments: whether the team panel shows, the rows, how many rows
        // match the own name, and the own reading. It returns whether the ring shows and, when it
        // does not, a reason.
        OverlayVisorMember Row(OverlayVisorVitals vitals) => new("Ana", "", "", "", OverlayVisorMemberState.InGame, false, true, vitals);
        // With a None reading the reason is "reading", even though the row itself is alive.
        Assert.Equal((false, "reading"), OverlayVisorSelfRingWatch.SelfRing(true, [Row(OverlayVisorVitals.Alive)], 1, OverlayVisorVitals.None));
        Assert.Equal((false, "panel"), OverlayVisorSelfRingWatch.SelfRing(false, [Row(OverlayVisorVitals.Alive)], 1, OverlayVisorVitals.Alive));
        Assert.Equal((false, "noSelfRow"), OverlayVisorSelfRingWatch.SelfRing(true, [Row(OverlayVisorVitals.Alive)], 0, OverlayVisorVitals.Alive));
        // Two rows matching the own name give "nameShared".
        Assert.Equal((false, "nameShared"), OverlayVisorSelfRingWatch.SelfRing(true, [Row(OverlayVisorVitals.None), Row(OverlayVisorVitals.Alive)], 2, OverlayVisorVitals.Alive));
        Assert.Equal((true, null), OverlayVisorSelfRingWatch.SelfRing(true, [Row(OverlayVisorVitals.Downed)], 1, OverlayVisorVitals.Downed));
    }

    [Fact]
    public void The_overlay_opens_when_the_game_starts_and_closes_when_its_window_leaves_the_foreground_as_the_settings_ask()
    {
        var settings = GarreRa.Core.Overlay.OverlayDisplaySettings.Default with { AutoOpenOverlayOnGameStart = true, AutoCloseOverlayOnGameBackground = true };
        // Follow compares the previous and current pair of game running and game window in front.
        // It returns a command only on the transitions that the settings switch on.
        static GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeCommand? Follow(GarreRa.Core.Overlay.OverlayDisplaySettings settings,
            (bool, bool) before, (bool, bool) now) => GarreRa.OverlayRuntime.Windows.NativeInformationOverlayRuntime.Follow(settings, before, now);
        // The game starting in the background opens the overlay, because auto-open is on.
        Assert.Equal(GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeCommand.Open, Follow(settings, (false, false), (true, false)));
        // Coming to the foreground opens only with its own setting.
        Assert.Null(Follow(settings, (true, false), (true, true)));
        // The game window leaving the foreground while the game runs closes the overlay.
        Assert.Equal(GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeCommand.Close, Follow(settings, (true, true), (true, false)));
        // With the default settings, the game starting in front yields no command.
        Assert.Null(Follow(GarreRa.Core.Overlay.OverlayDisplaySettings.Default, (false, false), (true, true)));
    }

    [Fact]
    public void The_visor_boxes_grow_with_their_rows_and_fitted_team_columns_stay_within_the_configured_width()
    {
        // Three event rows give a height of 172 and four chat rows give 144. A negative chat row
        // count still yields 40.
        Assert.Equal(172, OverlayVisorDraw.EventsBoxHeight(3));
        Assert.Equal(144, OverlayVisorDraw.ChatBoxHeight(4));
        Assert.Equal(40, OverlayVisorDraw.ChatBoxHeight(-2));
        // The unfitted width is two 8 px insets, 404 px of column bases and three 10 px gaps, 450
        // px in all.
        Assert.Equal(2 * 8 + 404 + 3 * 10, OverlayVisorDraw.TeamWidth());
        // The renderer shares the configured width out by the columns' bases, after insets and gaps.
        const float configured = 364;
        // This is the space left for columns after the insets and gaps. It is shared out by each
        // column's basis and floored to whole pixels.
        var unsized = configured - 16 - 10 * (OverlayVisorDraw.MemberColumns.Length - 1);
        var caps = OverlayVisorDraw.MemberColumns.Select(c => MathF.Floor(c.basis * unsized / OverlayVisorDraw.MemberColumns.Sum(c => c.basis))).ToArray();
        // Flooring each share loses under a pixel per column. The fitted width may therefore fall
        // up to 4 px short of 364, but never exceeds it.
        Assert.InRange(OverlayVisorDraw.TeamWidth(caps), configured - 4, configured);
        // The top animation is still running at 0.3 and is over at 0.6. A negative time counts as
        // not animating.
        Assert.True(OverlayVisorDraw.TopAnimating(0.3));
        Assert.False(OverlayVisorDraw.TopAnimating(0.6));
        Assert.False(OverlayVisorDraw.TopAnimating(-1));
    }

    [Fact]
    public void A_marquee_holds_travels_to_its_overflow_holds_and_returns_and_two_lanes_take_turns()
    {
        var run = new OverlayVisorRun("a long ship name", false, Vortice.DirectWrite.FontWeight.Medium, 14, default);
        var field = new OverlayVisorDraw.ScrollField(run, 0, 0, 100, 200, 0, 0);
        var overflow = 108f;
        // At 1 s the text still holds at its start. At 2.75 s it has moved 28 px, so travel begins
        // at 1.75 s at 28 px/s.
        Assert.Equal(0, OverlayVisorRenderer.ScrollOffsets([field], 1.0)[0]);
        Assert.Equal(28, OverlayVisorRenderer.ScrollOffsets([field], 2.75)[0], 3);
        // Half a second after reaching the 108 px overflow, the text still sits there.
        Assert.Equal(overflow, OverlayVisorRenderer.ScrollOffsets([field], 1.75 + overflow / 28 + 0.5)[0], 3);
        // The full run adds the 1.75 s start, 108/28 s out, one more second and 108/84 s back,
        // about 7.89 s in all.
        Assert.Equal(OverlayVisorRenderer.ScrollRun(field), 1.75f + overflow / 28 + 1 + overflow / 84, 3);
        // Fields of the same lane wait for each other: the second starts once the first has run.
        var third = field with { Row = 2 };
        // Row 2 shares row 0's lane. At 2.75 s row 0 is 28 px along, so row 2 has not started yet.
        var offsets = OverlayVisorRenderer.ScrollOffsets([field, field with { Row = 1 }, third], 2.75);
        Assert.Equal(28, offsets[0], 3);
        Assert.Equal(0, offsets[2]);
    }

    [Fact]
    public void The_visor_scene_shows_the_modules_the_workspace_shows_and_the_roster_seen_from_the_own_row()
    {
        var settings = GarreRa.Core.Overlay.OverlayDisplaySettings.Default with { ShowMembers = true, ShowChat = false, ShowEventNotifications = true };
        var session = GarreRa.HostRuntime.Presence.GameLogSessionSnapshot.Empty with
        {
            Location = new("known", "Area18", "18区"),
        };
        // ShowMembers, ShowChat and ShowEventNotifications map to the scene's team, chat and
        // events flags. The session's location supplies the place name in each language.
        var workspace = new GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeWorkspace(3, settings, [], "Ctrl+Alt+O", true, session, "en");
        PlayerRow Row(string name, string live, string shard) => new(name) { SharedLiveStatusValue = live, ServerShard = shard, RawShip = "Cutlass" };
        var roster = new OverlaySceneSnapshot([Row("Me", "InGame", "pub_euw1b_1_001"), Row("Ana", "InStation", "pub_euw1b_1_001"),
            Row("Bo", "AppOnline", "pub_usw2a_2_004"), Row("Cy", "Offline", "")], false, OverlaySceneContext.Local(default));

        // The self name "me" picks the row named Me, so the name match ignores case here.
        var scene = OverlayVisorSceneBuilder.Build(workspace, roster, "me", (OverlayVisorVitals.Alive, 0.6f));

        Assert.True(scene.ShowTeam); Assert.False(scene.ShowChat); Assert.True(scene.ShowEvents);
        Assert.Equal("Area18", scene.YouAt);
        Assert.Equal(1f, scene.Opacity);
        // Me, Ana and Bo count as online, while Cy is offline. Me and Ana count as in game,
        // because InStation shows as InGame. Only Ana shares Me's shard.
        Assert.Equal((3, 2, 1), (scene.Online, scene.InGame, scene.SameServer));
        Assert.Equal([OverlayVisorMemberState.InGame, OverlayVisorMemberState.InGame, OverlayVisorMemberState.AppOnly, OverlayVisorMemberState.Offline],
            scene.Members.Select(m => m.State));
        // Only the own row carries the health reading; the others have no ring.
        Assert.Equal((OverlayVisorVitals.Alive, 0.6f), (scene.Members[0].Vitals, scene.Members[0].Health));
        Assert.All(scene.Members.Skip(1), m => Assert.Equal(OverlayVisorVitals.None, m.Vitals));
        Assert.Equal("Cutlass", scene.Members[1].Ship);
        // With language zh, the location's third field is used. No self name and a default reading
        // still build a scene.
        Assert.Equal("18区", OverlayVisorSceneBuilder.Build(workspace with { Language = "zh" }, roster, null, default).YouAt);
    }

    [Fact]
    public void The_visor_shows_the_members_roster_the_host_read_with_the_own_member_as_the_own_row()
    {
        var settings = GarreRa.Core.Overlay.OverlayDisplaySettings.Default with { ShowMembers = true };
        var workspace = new GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeWorkspace(3, settings, [], "Ctrl+Alt+O", true,
            GarreRa.HostRuntime.Presence.GameLogSessionSnapshot.Empty, "en");
        // With no module read, the roster is empty.
        Assert.Empty(OverlayVisorSceneBuilder.Roster(workspace).Scene.Players);

        GarreRa.HostRuntime.Overlay.InformationOverlayCommunityMember Member(string name, string presence, bool self) =>
            new(name, name, "", presence, "Cutlass", "Area18", "", self);
        // The members content from a fleet source lists Nova, flagged as self, and Vega. The
        // presence strings inGame and appOnline become the InGame and AppOnly states.
        var fleet = new GarreRa.HostRuntime.Overlay.InformationOverlayModuleContent(new(GarreRa.Core.Overlay.OverlaySourceMode.Fleet,
                "organization:GRA", true), new(null, new("GRA", "Garrison Rangers", [Member("Nova", "inGame", true), Member("Vega", "appOnline", false)])),
            false) { ChatSources = [] };
        var read = new GarreRa.HostRuntime.Overlay.InformationOverlayModuleReadResult(new("owner", 1,
            new Dictionary<GarreRa.Core.Overlay.OverlaySourceModule, GarreRa.HostRuntime.Overlay.InformationOverlayModuleContent>
            {
                [GarreRa.Core.Overlay.OverlaySourceModule.Members] = fleet,
            }));

        // Roster reads the members module and returns the scene snapshot together with the name of
        // the member flagged as self.
        var (roster, self) = OverlayVisorSceneBuilder.Roster(workspace with { Modules = read });
        // Build is handed the roster directly, so the workspace without modules is enough here.
        var scene = OverlayVisorSceneBuilder.Build(workspace, roster, self, (OverlayVisorVitals.Alive, 0.5f));

        Assert.Equal("Nova", self);
        Assert.Equal(["Nova", "Vega"], scene.Members.Select(m => m.Name));
        Assert.Equal([OverlayVisorMemberState.InGame, OverlayVisorMemberState.AppOnly], scene.Members.Select(m => m.State));
        Assert.Equal((OverlayVisorVitals.Alive, OverlayVisorVitals.None), (scene.Members[0].Vitals, scene.Members[1].Vitals));
        Assert.Equal("Cutlass", scene.Members[1].Ship);
    }
}
