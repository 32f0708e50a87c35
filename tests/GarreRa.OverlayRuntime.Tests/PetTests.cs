/*
 * Checks the pet companion's rules with fixed geometry and usage numbers. Saved overlay usage
 * decides which decorations are owned and how long the others stay locked. Placement sets a box on
 * a module's edge, and the companion binding picks the box action only when the cat fits. Usage
 * time accumulates only while the GaldaLia skin shows and is saved to a directory. A runtime
 * session separates baseline rows from new ones across a suspend and a restart.
 */
using GarreRa.Desktop;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>The pet companion's pure rules: decorations unlocked by overlay use, their placement and the box action's motion checks.</summary>
public sealed class PetTests
{
    /// <summary>
    /// A 1920 by 1080 screen bounds every placement below.
    /// </summary>
    private static readonly PetDecorationLayout.Box Screen = new(0, 0, 1920, 1080);

    [Fact]
    public void Decorations_unlock_by_saved_usage_and_only_owned_ones_are_admitted()
    {
        // Without saved usage, Yarn is owned and Bell is not. Box's remaining time is null rather
        // than a count.
        var none = PetDecorationUnlocks.FromSavedUsage(null, "device");
        Assert.True(none.Owns(PetDecorationLayout.Kind.Yarn));
        Assert.False(none.Owns(PetDecorationLayout.Kind.Bell));
        Assert.Null(none.Items.Single(i => i.Kind == PetDecorationLayout.Kind.Box).RemainingMs);

        var threeHours = PetDecorationUnlocks.FromSavedUsage(10_800_000, "device");
        Assert.True(threeHours.Owns(PetDecorationLayout.Kind.Box));
        Assert.False(threeHours.Owns(PetDecorationLayout.Kind.Sisal));
        // Three hours is 10 800 000 ms. Sisal still needs 7 200 000 ms, so it unlocks at 18 000
        // 000 ms, which is five hours.
        Assert.Equal(7_200_000, threeHours.Items.Single(i => i.Kind == PetDecorationLayout.Kind.Sisal).RemainingMs);
        // Admitted drops the Hammock, which is not yet owned, and keeps the Box.
        var admitted = threeHours.Admitted([
            new("m", PetDecorationLayout.Slot.Top, PetDecorationLayout.Kind.Box),
            new("m", PetDecorationLayout.Slot.Bottom, PetDecorationLayout.Kind.Hammock)]);
        Assert.Equal(PetDecorationLayout.Kind.Box, Assert.Single(admitted).Kind);

        // Negative usage and a blank device id are both rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => PetDecorationUnlocks.FromSavedUsage(-1, "device"));
        Assert.Throws<ArgumentException>(() => PetDecorationUnlocks.FromSavedUsage(0, " "));
    }

    [Fact]
    public void A_box_on_a_wide_module_is_placed_on_its_top_edge_and_the_cat_plays_the_box_action()
    {
        // The module sits at x 400, y 300 and is 480 wide by 200 high.
        var module = new PetShellGeometry.Module("team", 400, 300, 480, 200);
        var placed = PetDecorationLayout.Resolve([new("team", PetDecorationLayout.Slot.Top, PetDecorationLayout.Kind.Box)], [module], Screen);
        var box = Assert.Single(placed);
        Assert.Equal("已放置", box.Status);
        // The box's bottom edge lies 2 px below the module's top, so the box rests on that edge.
        Assert.Equal(module.Y + 2, box.Bounds.Y + box.Bounds.H);

        var plan = PetCompanionBinding.Resolve("team", PetDecorationLayout.Slot.Top, [module], placed, Screen);
        Assert.Equal(PetCompanionBinding.Action.Box, plan.Action);
        // Peeking is allowed from the idle start frame, but not once the peek has begun.
        Assert.True(PetPixelBoxAction.CanPeek(PetPixelBoxAction.IdleStartFrame));
        Assert.False(PetPixelBoxAction.CanPeek(PetPixelBoxAction.PeekStartFrame));
        // The envelope holds every frame's cat, so the proof covers the whole action.
        foreach (var (frame, _) in PetPixelBoxAction.Sequence)
            foreach (var p in PetCompanionBinding.Cat(plan, frame))
                Assert.True(p.X >= module.X + 4 && p.X + p.Width <= module.X + module.Width - 4 && p.Y + p.Height <= module.Y + 2);
    }

    [Fact]
    public void A_box_without_room_for_the_action_keeps_its_place_but_the_cat_stays_out()
    {
        var narrow = new PetShellGeometry.Module("team", 400, 300, 208, 200);
        var placed = PetDecorationLayout.Resolve([new("team", PetDecorationLayout.Slot.Top, PetDecorationLayout.Kind.Box)], [narrow], Screen);
        Assert.Equal("已放置", Assert.Single(placed).Status);
        var plan = PetCompanionBinding.Resolve("team", PetDecorationLayout.Slot.Top, [narrow], placed, Screen);
        // At 208 px wide the box is still placed, but the action does not fit, so the cat is
        // hidden.
        Assert.Equal(PetCompanionBinding.Action.Hidden, plan.Action);

        var tooSmall = new PetShellGeometry.Module("team", 400, 300, 120, 200);
        // At 120 px wide the box itself does not fit, and the status reports a lack of room
        // instead of placed.
        Assert.Equal("模块空间不足", Assert.Single(PetDecorationLayout.Resolve([new("team", PetDecorationLayout.Slot.Top, PetDecorationLayout.Kind.Box)], [tooSmall], Screen)).Status);
    }

    [Fact]
    public void Usage_counts_only_while_the_GaldaLia_overlay_shows_and_is_saved_when_it_stops_counting()
    {
        // A unique temporary directory holds the saved usage and is removed in the finally block.
        var root = Path.Combine(Path.GetTempPath(), "garrera-pet-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The overlay is open with the GaldaLia skin in effect and no fallback skin. The
            // with-expressions below vary the skin and the fallback flag.
            var open = new GarreRa.HostRuntime.Overlay.InformationOverlayRuntimeSnapshot(1, "open", true, "GaldaLia", false);
            using (var progress = new PetUsageProgress(root))
            {
                // Samples are taken every second from 0 to 10 000 ms, 11 samples in all.
                for (long t = 0; t <= 10_000; t += 1_000) progress.Sample(t, open, true);
                // A gap longer than five seconds is not counted; another skin ends the session.
                progress.Sample(20_000, open, true);
                progress.Sample(21_000, open with { EffectiveSkin = "Default" }, true);
                Assert.Equal(11_000, progress.SavedMs);
                // A fallback skin adds nothing to the total.
                progress.Sample(22_000, open with { UsedFallbackSkin = true }, true);
                Assert.Equal(11_000, progress.TotalMs);
                // ReadCollection returns the same saved total.
                Assert.Equal(11_000, progress.ReadCollection().SavedMs);
            }
            // A later session goes on from the saved total.
            using var next = new PetUsageProgress(root);
            next.Sample(0, open, true);
            // The four seconds up to this sample count, and the false flag saves them: 11 000 + 4
            // 000 = 15 000.
            next.Sample(4_000, open, false);
            Assert.Equal(15_000, next.SavedMs);
            Assert.Equal("savedCheckpoint", next.ReadCollection().Evidence);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void A_pet_session_takes_its_first_snapshot_as_baseline_and_starts_a_new_epoch_after_a_suspend()
    {
        var session = new PetRuntimeSession();
        // Before Start, the snapshot only sets the baseline.
        session.ObserveSnapshot([1], eligible: true, now: 5);
        Assert.Equal(1, session.BaselineRows);

        session.Start(10);
        var life = session.Life;
        // Both marks reach 3, the highest row in this snapshot. The repeated 3 and the 0 do not
        // raise them.
        session.ObserveSnapshot([2, 3, 3, 0], eligible: true, now: 11);
        Assert.Equal((3, 3), (session.Consumed, session.BaselineRows));
        // After the baseline, new rows reach the pet's life; rows already taken are dropped.
        session.ObserveSnapshot([3, 4], eligible: true, now: 12);
        // Row 4 is taken from the snapshot, and the signal for row 4 leaves Consumed at 4. The
        // baseline stays at 3.
        session.ObserveSignal(new(4, 12), 13);
        Assert.Equal((4, 3), (session.Consumed, session.BaselineRows));

        session.Suspend(20);
        Assert.False(session.Active);
        // Starting again after a suspend begins epoch 2 with a new Life object, even though the
        // start time is earlier than the suspend time.
        session.Start(15);
        Assert.Equal(2, session.Epoch);
        Assert.NotSame(life, session.Life);
    }
}
