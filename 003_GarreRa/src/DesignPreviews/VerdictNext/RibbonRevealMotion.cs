/*
 * Moves Value linearly from its current level toward 1 or 0: Target sets the goal and duration,
 * Advance steps toward it by capped deltas, and Finish snaps to the goal.
 */
namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>
/// Pure reveal motion. With reduced motion requested the reveal jumps
/// straight to its target.
/// </summary>
internal sealed class RibbonRevealMotion
{
    private readonly ChromeKind _kind;
    private double _elapsed;
    private double _duration;
    private double _from = 1, _target = 1;

    internal double Value { get; private set; } = 1;

    internal RibbonRevealMotion(ChromeKind kind)
    {
        _kind = kind;
    }

    internal bool Running => _elapsed < _duration;

    internal void Target(bool visible, bool reduced)
    {
        _from = Value;
        _target = visible ? 1 : 0;
        _elapsed = 0;
        double second = _kind == ChromeKind.Announcement
            ? (visible ? .78 : .56)
            : (visible ? .58 : .44);
        // Duration scales with the distance left: an announcement hiding from .5 takes .56 × .5 =
        // .28 s, and zero distance or reduced motion gives 0, so Running is false.
        _duration = reduced ? 0 : second * Math.Abs(_target - _from);
        if (reduced)
            Finish();
    }

    internal void Advance(double delta)
    {
        if (!Running)
            return;
        _elapsed = Math.Min(_duration, _elapsed +
            Math.Clamp(delta, 0, .10));
        double p = _elapsed / _duration;
        Value = _from + (_target - _from) * p;
    }

    internal void Finish()
    {
        _elapsed = _duration;
        Value = _target;
    }
}
