/*
 * Queues achievement notices and shows them one at a time on a surface anchored to the
 * bottom-right of the work area. Submit filters notices and drops repeated receipts. Advance,
 * called with elapsed milliseconds, drops stale notices, pauses or resumes the active surface, and
 * retires it when its lifetime ends. It then waits out a gap before building the next surface.
 * Injected callbacks decide whether showing is allowed, build surfaces and start or stop playback,
 * and the optional activity sink hears whether anything is showing or about to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreRa.HostRuntime.Achievements;

namespace GarreRa.OverlayRuntime.Windows;

/// <summary>
/// Bounds is the whole window and CardBounds the smaller card inside it, both in pixels; Scale maps
/// design units to pixels.
/// </summary>
internal readonly record struct AchievementCelebrationPlacement(
    System.Drawing.Rectangle Bounds,
    System.Drawing.Rectangle CardBounds,
    double Scale)
{
    internal static AchievementCelebrationPlacement ForWorkArea(System.Drawing.Rectangle work, uint windowDpi)
    {
        if (work.Width <= 0 || work.Height <= 0 || windowDpi == 0)
        {
            throw new ArgumentException("An available work area and window DPI are required.");
        }
        // Scale follows the DPI but shrinks so the 388x132 design still fits; at 144 DPI on a
        // 1920x1040 area it is min(1.5, 4.95, 7.88) = 1.5, giving a 582x198 window and a 546x162
        // card, both flush with the bottom-right corner.
        var scale = Math.Min(windowDpi / 96.0, Math.Min(work.Width / 388.0, work.Height / 132.0));
        var windowWidth = (int)Math.Ceiling(388 * scale);
        var windowHeight = (int)Math.Ceiling(132 * scale);
        var cardWidth = (int)Math.Ceiling(364 * scale);
        var cardHeight = (int)Math.Ceiling(108 * scale);
        return new AchievementCelebrationPlacement(
            new(work.Right - windowWidth, work.Bottom - windowHeight, windowWidth, windowHeight),
            new(work.Right - cardWidth, work.Bottom - cardHeight, cardWidth, cardHeight),
            scale);
    }

    internal bool ContainsCard(System.Drawing.Point pointer)
    {
        if (!CardBounds.Contains(pointer))
        {
            return false;
        }
        // Converts the pixel centre back to design units measured from the card's unrounded left
        // and top edges, since the ceiling-rounded bounds can be up to a pixel larger.
        var cornerX = (pointer.X + .5 - (CardBounds.Right - 364 * Scale)) / Scale;
        var cornerY = (pointer.Y + .5 - (CardBounds.Bottom - 108 * Scale)) / Scale;
        var edge = Math.Min(cornerY, 108 - cornerY);
        // Cuts a triangle 22 units wide and 12 tall off each left corner: on the top or bottom row
        // a point counts only from x 22, and at x 0 only from 12 units in from top or bottom.
        return cornerX >= 0 && edge >= 0 && cornerX / 22 + edge / 12 >= 1;
    }
}

/// <summary>
/// EntryMilliseconds, which defaults to the full lifetime, is the point before which a resumed
/// surface restarts from zero and replays.
/// </summary>
internal interface IAchievementCelebrationSurface : IDisposable
{
    double LifetimeMilliseconds { get; }
    bool IsVisible { get; }
    double EntryMilliseconds => LifetimeMilliseconds;
    void Show();
    void Hide();
    void Advance(double elapsed, int remaining);
    void UpdatePosition();
}

internal sealed class AchievementCelebrationPlayback : IDisposable
{
    private readonly Func<AchievementCelebration, IAchievementCelebrationSurface?> _create;
    private readonly Func<bool> _allowed;
    private readonly Func<Func<bool>, bool> _play;
    private readonly Action _stop;
    private readonly AchievementCelebrationActivity? _activity;
    private readonly LinkedList<AchievementCelebration> _pending = new();
    /// <summary>
    /// Receipts seen since the last Clear, compared ordinally; a notice without a receipt is never
    /// rejected as a repeat.
    /// </summary>
    private readonly HashSet<string> _receipts = new(StringComparer.Ordinal);
    private IAchievementCelebrationSurface? _surface;
    private AchievementCelebration? _notice;
    private double _elapsed;
    /// <summary>
    /// Milliseconds still to wait before another surface may be created.
    /// </summary>
    private double _gap;
    private bool _disposed;
    /// <summary>
    /// True only for the 220 ms gap after a notice finishes normally; during it, pending current
    /// notices still count as activity.
    /// </summary>
    private bool _protectedGap;

    public AchievementCelebrationPlayback(
        Func<AchievementCelebration, IAchievementCelebrationSurface?> create,
        Func<bool> allowed,
        Func<Func<bool>, bool> play,
        Action stop,
        AchievementCelebrationActivity? activity = null)
    {
        _create = create;
        _allowed = allowed;
        _play = play;
        _stop = stop;
        _activity = activity;
    }

    internal bool HasActive => _surface is not null;

    internal void Submit(AchievementCelebration notice) => SubmitCore(notice, false);

    internal void SubmitAccepted(AchievementCelebration notice) => SubmitCore(notice, true);

    /// <summary>
    /// Submit asks the notice to accept its receipt first, while SubmitAccepted skips that step.
    /// Either way, disposed playback, unpresentable or stale notices and repeated receipts are
    /// dropped silently.
    /// </summary>
    private void SubmitCore(AchievementCelebration notice, bool accepted)
    {
        if (_disposed || !notice.CanPresent || !notice.IsCurrent())
        {
            return;
        }
        if (!accepted && !notice.TryAcceptReceipt())
        {
            return;
        }
        var receipt = notice.Receipt;
        if (receipt is not null && !_receipts.Add(receipt))
        {
            return;
        }
        _pending.AddLast(notice);
    }

    internal void Advance(double delta)
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            // NaN, infinite and negative deltas advance nothing.
            AdvanceCore(double.IsFinite(delta) ? Math.Max(0, delta) : 0);
        }
        catch
        {
            // A failure is swallowed: the surface is torn down, and the failing notice, if still
            // current, goes back to the queue head. A 250 ms unprotected gap then delays its
            // retry.
            var failed = _notice;
            try
            {
                Remove();
            }
            finally
            {
                if (failed is not null && failed.IsCurrent())
                {
                    if (_pending.First?.Value != failed)
                    {
                        _pending.AddFirst(failed);
                    }
                }
                _protectedGap = false;
                _gap = 250;
            }
        }
        finally
        {
            // Runs after every tick, failed or not.
            _activity?.Report(HasActive || (_protectedGap && _pending.Any(p => p.IsCurrent())));
        }
    }

    private void AdvanceCore(double delta)
    {
        if (_notice is not null && !_notice.IsCurrent())
        {
            Remove();
        }
        // Only the head is pruned here; stale notices further back are skipped when the launch
        // loop reaches them.
        while (_pending.First is { } first && !first.Value.IsCurrent())
        {
            _pending.RemoveFirst();
        }
        // A jump over a second hides and stops the active surface without advancing its clock;
        // with no surface, the large delta simply finishes any gap.
        if (delta > 1000)
        {
            Pause();
            if (_surface is not null)
            {
                return;
            }
        }
        else if (_surface is not null)
        {
            if (!_allowed())
            {
                Pause();
                return;
            }
            // A hidden surface was paused. If it had not passed its entry phase it restarts at
            // zero and replays; otherwise it reappears at its old time without playback. This
            // tick's delta is not added.
            if (!_surface.IsVisible)
            {
                var start = _elapsed < _surface.EntryMilliseconds;
                if (start)
                {
                    _elapsed = 0;
                }
                _surface.UpdatePosition();
                _surface.Advance(_elapsed, _pending.Count);
                _surface.Show();
                if (start)
                {
                    Play();
                }
                return;
            }
            _elapsed += delta;
            _surface.Advance(_elapsed, _pending.Count);
            _surface.UpdatePosition();
            // The notice is marked presented only after its surface is gone, and a protected 220
            // ms gap separates it from the next one.
            if (_elapsed >= _surface.LifetimeMilliseconds)
            {
                var shown = _notice;
                Remove();
                _gap = 220;
                _protectedGap = true;
                shown?.MarkPresented();
            }
            return;
        }
        // Because of the short-circuit, the gap does not count down while showing is disallowed.
        if (!_allowed() || (_gap = Math.Max(0, _gap - delta)) > 0)
        {
            return;
        }
        while (_pending.First is { } next)
        {
            if (next.Value.IsCurrent())
            {
                var candidate = next.Value;
                var surface = _create(candidate);
                // With no surface the notice stays queued, and creation is retried after 250 ms.
                if (surface is null)
                {
                    _protectedGap = false;
                    _gap = 250;
                    return;
                }
                // The notice can go stale, or showing can be disallowed, while the surface is
                // built; the notice stays queued, and a stale head is pruned on the next tick.
                if (!candidate.IsCurrent() || !_allowed())
                {
                    _protectedGap = false;
                    surface.Dispose();
                    return;
                }
                _surface = surface;
                _notice = candidate;
                _elapsed = 0;
                _protectedGap = false;
                _activity?.Report(true);
                // The candidate is still queued here, so Count - 1 is the number waiting behind
                // it.
                surface.Advance(0, _pending.Count - 1);
                surface.Show();
                _pending.RemoveFirst();
                Play();
                return;
            }

            _pending.RemoveFirst();
        }
    }

    private void Play()
    {
        var shown = _notice;
        // The predicate captures the shown notice, so it turns false once playback is disposed,
        // that notice stops being current or showing is disallowed.
        _play(() => !_disposed && shown is not null && shown.IsCurrent() && _allowed());
    }

    private void Pause()
    {
        // Only a visible surface is hidden, so repeated pauses call stop once.
        if (_surface?.IsVisible is not true)
        {
            return;
        }
        _surface.Hide();
        _stop();
    }

    private void Remove()
    {
        // Fields are cleared before disposing, so a throwing Dispose still leaves no active
        // notice; failures of Dispose and stop are swallowed.
        var surface = _surface;
        _surface = null;
        _notice = null;
        if (surface is null)
        {
            return;
        }
        try
        {
            surface.Dispose();
        }
        catch
        {
        }
        finally
        {
            try
            {
                _stop();
            }
            catch
            {
            }
        }
    }

    internal void Clear()
    {
        try
        {
            _pending.Clear();
            // Clearing receipts lets previously seen notices be submitted again.
            _receipts.Clear();
            Remove();
        }
        finally
        {
            _gap = 0;
            _protectedGap = false;
            _activity?.Report(false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so Submit and Advance become no-ops and a repeated Dispose returns early.
        _disposed = true;
        try { Clear(); }
        finally { _activity?.Report(false); }
    }
}
