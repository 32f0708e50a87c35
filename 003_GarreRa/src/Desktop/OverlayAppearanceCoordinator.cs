/*
 * Turns appearance activity into redraw decisions. The cursor keeps a sequence high-water mark per
 * epoch and emits each new, recent activity once, re-timed onto a caller-supplied millisecond
 * clock. The invalidator reports owner or version changes and motion edges. The deadline helper
 * converts a delay or frame rate into timer ticks.
 */
namespace GarreRa.Desktop;
internal readonly record struct OverlayAppearanceSignal(long Sequence, long OccurredAtMs);
internal sealed class OverlayAppearanceFrameInvalidator
{
    private (long Owner, long VisualVersion)? _last;
    private bool _motionWasActive;
    internal bool Observe(long owner, long visualVersion)
    {
        var current = (owner, visualVersion);
        // True on the first call and whenever the owner or version differs from the last pair
        // seen.
        var changed = _last is not { } last || last != current;
        _last = current;
        return changed;
    }
    internal bool ObserveContinuousMotion(bool active)
    {
        // Also returns true once on the call after motion turns off, so the settled frame still
        // gets drawn.
        var draw = active || _motionWasActive;
        _motionWasActive = active;
        return draw;
    }
}
internal static class OverlayAppearanceSamplingDeadline
{
    internal static long IntervalTicks(int framesPerSecond, int sampleDelayMs, long frequency)
    {
        var tickRate = Math.Max(1L, frequency);
        var sampleDelay = Math.Clamp(sampleDelayMs, 0, 200);
        // A positive sample delay overrides the frame rate; e.g. 16 ms at 10,000,000 ticks per
        // second gives ceil(160,000) = 160,000 ticks, while 0 ms at 60 fps gives 166,666.
        if (sampleDelay > 0) return Math.Max(1L, (long)Math.Ceiling(tickRate * (sampleDelay / 1000d)));
        return Math.Max(1L, tickRate / Math.Clamp(framesPerSecond, 1, 240));
    }
}
internal sealed class OverlayAppearanceActivityCursor
{
    private long _epoch = long.MinValue;
    private long _highWater;
    private bool _baseline = true;
    private long _clock;
    private DateTimeOffset _notBefore;
    internal void Rebase() => _baseline = true;
    internal IReadOnlyList<OverlayAppearanceSignal> Observe(
        IEnumerable<OverlayAppearanceActivity> activities, long epoch, bool eligible,
        DateTimeOffset observedAt, long nowMs)
    {
        // The clock never moves backwards, even if a caller passes an earlier nowMs.
        _clock = Math.Max(_clock, nowMs);
        // Older epochs are dropped, and a newer one restarts the baseline; the high-water mark is
        // kept, so sequences already seen are never signalled again.
        if (epoch < _epoch) return [];
        if (epoch != _epoch)
        {
            _epoch = epoch;
            _baseline = true;
        }
        if (_baseline) _notBefore = observedAt;
        var signals = new List<OverlayAppearanceSignal>();
        // Non-positive and duplicate sequences are discarded, and ordering ensures the high-water
        // mark only rises.
        foreach (var activity in activities.Where(a => a.Sequence > 0).DistinctBy(a => a.Sequence)
                     .OrderBy(a => a.Sequence))
        {
            if (activity.Sequence <= _highWater) continue;
            _highWater = activity.Sequence;
            var age = (observedAt - activity.OccurredAt).TotalMilliseconds;
            // A baseline pass only advances the high-water mark. Later activities must be
            // eligible, no earlier than the baseline time and 0 to 5000 ms old; the emitted time
            // is the clock minus that age.
            if (!_baseline && eligible && activity.OccurredAt >= _notBefore && age is >= 0 and <= 5000)
                signals.Add(new(activity.Sequence, _clock - (long)age));
        }
        _baseline = false;
        return signals;
    }
}
