/*
 * Runs a pausable, steppable clock over one of several frame sequences chosen by mode flags, with
 * a box-only peek that can play as an interlude. Mode precedence is hammock, then sisal, box, yarn
 * and the feather follow-up; with no flag set, timing and frame come from PetPixelAction's cel
 * table instead. Callers start playback with Event or one of the Begin…Review jumps, then advance
 * it by calling Tick with the current time, and changing any mode resets the clock. While a peek
 * is active, elapsed time feeds the peek's own counter and the main timeline stays frozen until
 * the peek completes.
 */
namespace GarreRa.Desktop;

using System;
using System.Linq;

internal sealed class PetPixelPlayback
{
    private bool _featherFollowup;
    private bool _yarn;
    private bool _box;
    private bool _sisal;
    private double _last;
    /// <summary>
    /// Starts at negative infinity so the first peek is never held back by the cooldown.
    /// </summary>
    private double _boxPeekCooldownUntil = double.NegativeInfinity;
    /// <summary>
    /// Non-null only while a peek plays, and then holds the time spent inside the peek sequence.
    /// </summary>
    private double? _boxPeekElapsed;
    private static readonly (int Frame, int Duration)[] FeatherSequence =
    [
        (0,240),(1,180),(2,140),(3,120),(4,100),(5,80),(6,80),(7,100),(8,80),
        (9,100),(10,100),(13,190),(14,60),(15,40),(16,70),(17,90),(18,130),
        (19,50),(20,70),(21,140),(10,100),(11,180),(12,280)
    ];
    // The consecutive steps of the box sequence that make up its peek.
    private static readonly Lazy<(int Frame, int Duration)[]> BoxPeekSequence = new(() =>
        [.. PetPixelBoxAction.Sequence.Where(c =>
            c.Frame >= PetPixelBoxAction.PeekStartFrame && c.Frame <= PetPixelBoxAction.PeekEndFrame)]);
    private static readonly (int Frame, int Duration)[] YarnSequence = PetPixelYarnAction.Sequence;
    /// <summary>
    /// Toggling a mode resets playback so an old elapsed time is never read against a different
    /// sequence; passing the current value changes nothing.
    /// </summary>
    internal void ConfigureYarn(bool enabled)
    {
        if (_yarn == enabled) return;
        Reset();
        _yarn = enabled;
    }

    internal void ConfigureBox(bool enabled)
    {
        if (_box == enabled) return;
        Reset();
        _box = enabled;
    }

    internal void ConfigureSisal(bool enabled)
    {
        if (_sisal == enabled) return;
        Reset();
        _sisal = enabled;
    }

    private bool _hammock;

    internal void ConfigureHammock(bool enabled)
    {
        if (_hammock == enabled) return;
        Reset();
        _hammock = enabled;
    }

    private (int Frame, int Duration)[] Sequence => _hammock
        ? PetPixelHammockAction.Sequence
        : (_sisal
            ? PetPixelSisalAction.Sequence
            : (_box ? PetPixelBoxAction.Sequence : (_yarn ? YarnSequence : FeatherSequence)));

    internal void ConfigureFeatherFollowup(bool enabled)
    {
        if (_featherFollowup == enabled) return;
        Reset();
        _featherFollowup = enabled;
    }
    /// <summary>
    /// With no mode flag set, the base cel table's total of 1960 applies rather than the sum of
    /// FeatherSequence.
    /// </summary>
    internal int Duration => _hammock || _sisal || _box || _yarn || _featherFollowup ? Sequence.Sum(c => c.Duration) : PetPixelAction.Duration;
    /// <summary>
    /// The same cumulative search as PetPixelAction.At, but without its guard for non-finite or
    /// non-positive input; time at or past the total maps to the last slot.
    /// </summary>
    private static int SlotAt((int Frame, int Duration)[] sequence, double elapsed)
    {
        var start = 0;
        for (var i = 0; i < sequence.Length; i++)
        {
            start += sequence[i].Duration;
            if (elapsed < start) return i;
        }
        return sequence.Length - 1;
    }
    private int Slot => SlotAt(Sequence, Elapsed);
    internal double Elapsed { get; private set; }
    internal bool Playing { get; private set; }
    /// <summary>
    /// An active peek overrides the main timeline's frame.
    /// </summary>
    internal int Frame => _boxPeekElapsed is { } peek
        ? BoxPeekSequence.Value[SlotAt(BoxPeekSequence.Value, peek)].Frame
        : _hammock || _sisal || _box || _yarn || _featherFollowup ? Sequence[Slot].Frame : PetPixelAction.At(Elapsed);

    private void ClearBoxPeek(bool clearCooldown = false)
    {
        _boxPeekElapsed = null;
        if (clearCooldown) _boxPeekCooldownUntil = double.NegativeInfinity;
    }

    internal bool BeginHammockIdleReview(double now) => _hammock && BeginHammockReview(now, PetPixelHammockAction.IdleStartFrame);

    internal bool BeginHammockExitReview(double now) => _hammock && BeginHammockReview(now, PetPixelHammockAction.ExitStartFrame);

    /// <summary>
    /// Jumps to the first slot showing the given frame by setting Elapsed to the summed durations
    /// before it, clearing any peek and its cooldown; if the frame is absent it returns false and
    /// changes nothing.
    /// </summary>
    private bool BeginHammockReview(double now, int frame)
    {
        var index = Array.FindIndex(Sequence, c => c.Frame == frame);
        if (index < 0) return false;

        ClearBoxPeek(true);
        Elapsed = Sequence.Take(index).Sum(c => c.Duration);
        _last = now;
        Playing = true;
        return true;
    }

    internal bool BeginBoxIdleReview(double now)
    {
        // Allowed only in plain box mode; the jump then works like the hammock reviews, aimed at
        // the idle start frame.
        if (!_box || _sisal || _hammock) return false;
        var index = Array.FindIndex(Sequence, c => c.Frame == PetPixelBoxAction.IdleStartFrame);
        if (index < 0) return false;
        ClearBoxPeek(true);
        Elapsed = Sequence.Take(index).Sum(c => c.Duration);
        _last = now;
        Playing = true;
        return true;
    }

    internal bool BeginBoxExitReview(double now)
    {
        if (!_box || _sisal || _hammock) return false;
        // Targets the first slot whose cel uses the exit-turn pose.
        var index = Array.FindIndex(Sequence, c => PetPixelBoxAction.Cels[c.Frame].Pose == PetPixelBoxAction.Pose.ExitTurn);
        if (index < 0) return false;
        ClearBoxPeek(true);
        Elapsed = Sequence.Take(index).Sum(c => c.Duration);
        _last = now;
        Playing = true;
        return true;
    }

    internal bool RequestBoxPeek(double now)
    {
        if (!_box || _sisal || _hammock || !Playing) return false;
        // Advances the clock to now first so the checks see the current frame; the peek is refused
        // if that tick ended playback, a peek is already running, fewer than 6000 time units have
        // passed since the previous peek began, the frame cannot peek, or the peek sequence is
        // empty.
        Tick(Math.Max(_last, now));
        if (!Playing || _boxPeekElapsed != null || _last < _boxPeekCooldownUntil || !PetPixelBoxAction.CanPeek(Frame)) return false;
        if (BoxPeekSequence.Value.Length == 0)
            return false;
        _boxPeekElapsed = 0;
        _boxPeekCooldownUntil = _last + 6000;
        return true;
    }

    // An event is a request to start the animation only.
    internal bool Event(double now, bool reduced)
    {
        // A reduced request, or one made during playback, is refused; otherwise the clock restarts
        // at zero and the peek cooldown is cleared.
        if (reduced || Playing) return false;
        ClearBoxPeek(true);
        Elapsed = 0;
        _last = now;
        Playing = true;
        return true;
    }

    internal void Tick(double now)
    {
        if (!Playing) return;
        // In box, sisal and hammock modes a time earlier than the last tick is raised to it; in
        // other modes the earlier time becomes the new reference and adds zero elapsed time.
        var localNow = _box || _sisal || _hammock ? Math.Max(_last, now) : now;
        var remaining = Math.Max(0, localNow - _last);
        _last = localNow;
        // Peek time is spent first: with 50 left in the peek and 80 elapsed, the peek ends and the
        // remaining 30 advance the main timeline.
        if (_boxPeekElapsed is { } peek)
        {
            var limit = BoxPeekSequence.Value.Sum(c => c.Duration);
            var left = limit - peek;
            if (remaining < left)
            {
                _boxPeekElapsed = peek + remaining;
                return;
            }
            remaining -= left;
            ClearBoxPeek();
        }
        // Elapsed is capped at Duration, and reaching it ends playback.
        Elapsed = Math.Min(Duration, Elapsed + remaining);
        if (Elapsed >= Duration) Playing = false;
    }

    internal void Pause(double now)
    {
        // Ticking first counts the time up to the pause.
        Tick(now);
        Playing = false;
    }

    internal void Resume(double now)
    {
        // A finished run cannot resume; otherwise the reference time moves to now so the paused
        // interval is not counted.
        if (Elapsed >= Duration) return;
        _last = now;
        Playing = true;
    }

    internal void Step(int direction)
    {
        Playing = false;
        // Stepping stops playback and drops any peek but keeps its cooldown.
        ClearBoxPeek();
        // Moves to the start of the neighbouring slot, clamped at both ends; in base mode the
        // current cel comes from Frame, so from Elapsed 300 (cel 1) a step of +1 lands at 420, the
        // start of cel 2.
        Elapsed = _hammock || _sisal || _box || _yarn || _featherFollowup ? Sequence.Take(Math.Clamp(Slot + direction, 0, Sequence.Length - 1)).Sum(c => c.Duration) : PetPixelAction.Start(Math.Clamp(Frame + direction, 0, PetPixelAction.Cels.Length - 1));
    }

    /// <summary>
    /// Stops playback, rewinds to zero and clears the peek with its cooldown; every mode change
    /// goes through here.
    /// </summary>
    internal void Reset()
    {
        Playing = false;
        Elapsed = 0;
        ClearBoxPeek(true);
    }
}
