/*
 * Tests how DesktopCelebrationDeferral queues notices. It checks the cap of twelve, expiry by
 * deadline or by a current predicate, and when the queue may drain while celebrations or other
 * notices are shown. It also checks that MeteorTimeline holds the startup hint still.
 * AchievementCelebrationPlayback is tested for a stalled frame. Notice gives each notice a
 * diagnostic callback that appends "title:stage" to a shared list, so a test can read which stage
 * each notice reached.
 */
using GarreRa.Desktop;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Notifications;
using GarreRa.OverlayRuntime.Windows;

namespace GarreRa.OverlayRuntime.Tests;

/// <summary>The rules the desktop notification host queues and shows notices by.</summary>
public sealed class DesktopNotificationTests
{
    /// <summary>
    /// A fixed instant, so deadlines compared against it are exact to the second.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The current predicate defaults to always true, so a notice expires only by its deadline
    /// unless a test passes its own.
    /// </summary>
    private static DesktopNotification Notice(string title, List<string> diagnostics, Func<bool>? current = null, DateTimeOffset? until = null) =>
        new(Guid.NewGuid(), false, 1, 0, "fullContent", "bottomRight", title, "", current ?? (() => true), false,
            null, null, false, null, null, 0, false, null, null)
        {
            PresentUntil = until,
            ReportDiagnostic = stage => diagnostics.Add(title + ":" + stage),
        };

    [Fact]
    public void The_queue_holds_twelve_refuses_the_next_silently_and_takes_one_again_once_a_waiting_notice_expires()
    {
        var pending = new Queue<DesktopNotification>();
        var diagnostics = new List<string>();
        var live = true;
        // Only the first notice's liveness reads the local flag, so clearing the flag later
        // expires that one notice alone.
        Assert.True(DesktopCelebrationDeferral.Enqueue(pending, Notice("first", diagnostics, () => live), Now));
        for (var index = 1; index < DesktopCelebrationDeferral.MaximumPending; index++)
            Assert.True(DesktopCelebrationDeferral.Enqueue(pending, Notice("n" + index, diagnostics), Now));

        // The thirteenth is refused without any diagnostic.
        Assert.False(DesktopCelebrationDeferral.Enqueue(pending, Notice("over", diagnostics), Now));
        Assert.Equal(12, pending.Count);
        Assert.Equal("first", pending.Peek().Title);
        Assert.DoesNotContain("over:queued", diagnostics);

        live = false;
        // With the first notice no longer current, Enqueue drops it as expired to make room. The
        // new notice goes to the back, and n1 is now at the front.
        Assert.True(DesktopCelebrationDeferral.Enqueue(pending, Notice("late", diagnostics), Now));
        Assert.Contains("first:expired", diagnostics);
        Assert.Equal(["n1", "n2"], pending.Take(2).Select(static notice => notice.Title));
        Assert.Equal("late", pending.Last().Title);
    }

    [Fact]
    public void A_notice_past_its_time_or_no_longer_current_is_refused_as_expired()
    {
        var pending = new Queue<DesktopNotification>();
        var diagnostics = new List<string>();
        // A deadline one second past is refused, but a deadline equal to Now is accepted, so the
        // deadline is inclusive.
        Assert.False(DesktopCelebrationDeferral.Enqueue(pending, Notice("old", diagnostics, until: Now.AddSeconds(-1)), Now));
        Assert.False(DesktopCelebrationDeferral.Enqueue(pending, Notice("gone", diagnostics, () => false), Now));
        Assert.True(DesktopCelebrationDeferral.Enqueue(pending, Notice("edge", diagnostics, until: Now), Now));
        Assert.Equal(["old:expired", "gone:expired", "edge:queued"], diagnostics);
    }

    [Fact]
    public void Notices_wait_while_a_celebration_runs_and_show_one_at_a_time_in_serial_mode_else_three()
    {
        var activity = new AchievementCelebrationActivity();
        // With no celebration running, the limit is fewer than three shown notices, or none in
        // serial mode; once a celebration is reported, nothing drains even at zero.
        Assert.True(DesktopCelebrationDeferral.CanDrain(activity, 2, serial: false));
        Assert.False(DesktopCelebrationDeferral.CanDrain(activity, 3, serial: false));
        Assert.True(DesktopCelebrationDeferral.CanDrain(activity, 0, serial: true));
        Assert.False(DesktopCelebrationDeferral.CanDrain(activity, 1, serial: true));
        activity.Report(true);
        Assert.False(DesktopCelebrationDeferral.CanDrain(activity, 0, serial: false));
    }

    [Fact]
    public void The_startup_hint_holds_still_from_the_moment_it_is_read_until_it_leaves()
    {
        // The card's timer waits out this stretch in one tick, so nothing may move inside it.
        var timeline = new MeteorTimeline();
        // Each listed part samples the same at 2200 ms and 6700 ms; the text is fully opaque at
        // the start of the stretch and gone by 8000 ms.
        string[] parts = [".c-card", ".c-text", ".c-edge", ".c-m1", ".c-m4", ".c-nw", ".c-tail-se", ".c-star", ".c-glint"];
        foreach (var part in parts)
            Assert.Equal(timeline.Sample(part, 2200), timeline.Sample(part, 6700));
        Assert.Equal(1, timeline.Sample(".c-text", 2200).Opacity);
        Assert.Equal(0, timeline.Sample(".c-text", 8000).Opacity);
    }

    [Fact]
    public void A_stalled_frame_hides_the_shown_celebration_and_the_next_frame_shows_it_again_before_the_queued_one()
    {
        var made = new List<Card>();
        // The surface factory records every card it makes; the other callbacks always allow
        // playback.
        var playback = new AchievementCelebrationPlayback(_ => { var card = new Card(); made.Add(card); return card; }, () => true, _ => true, () => { });
        playback.Submit(new AchievementCelebration("fenlaria-summary", Now, 1, () => true) { SummaryCount = 1 });
        playback.Submit(new AchievementCelebration("fenlaria-summary", Now.AddSeconds(1), 1, () => true) { SummaryCount = 2 });

        // The first 16 ms frame shows the first card, and a 1500 ms jump counts as a stall and
        // hides it. The next short frame shows that same card again, and only one card has been
        // made, so the second celebration is still waiting.
        playback.Advance(16);
        playback.Advance(1500);
        Assert.False(made[0].IsVisible);
        playback.Advance(16);

        Assert.True(Assert.Single(made).IsVisible);
    }

    /// <summary>
    /// A surface fake that tracks only visibility, with a 5000 ms lifetime.
    /// </summary>
    private sealed class Card : IAchievementCelebrationSurface
    {
        public double LifetimeMilliseconds => 5000;
        public bool IsVisible { get; private set; }
        public void Show() => IsVisible = true;
        public void Hide() => IsVisible = false;
        public void Advance(double elapsed, int remaining) { }
        public void UpdatePosition() { }
        public void Dispose() { }
    }
}
