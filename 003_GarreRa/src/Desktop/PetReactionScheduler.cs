/*
 * Decides whether each incoming numbered event plays a one-shot pet animation, then drives that
 * animation from one clock that never moves backwards. Synchronize stores a stamp of the current
 * plan and settings and cancels whatever is running when the stamp changes. Observe filters each
 * event by id order, a five-second freshness window, eligibility and the companion event gate
 * before starting PetPixelPlayback. Tick advances either the playback or, after a yarn action
 * ends, a frame sequence timed here, and carries leftover time across that handoff. Pause, Resume,
 * Cancel and the preview entry points share the _active, _paused and _phaseLast state, and
 * Decision keeps a readable reason for the latest outcome.
 */
using System.Linq;

namespace GarreRa.Desktop;

internal sealed class PetReactionScheduler
{
    /// <summary>
    /// Id must be positive and above every id seen before to count; OccurredAtMs is compared
    /// against the scheduler clock.
    /// </summary>
    internal readonly record struct Event(long Id, long OccurredAtMs);
    /// <summary>
    /// Compared by record equality in Synchronize, so a change in any one of these fields cancels
    /// the running action.
    /// </summary>
    private readonly record struct BindingStamp(
        bool Enabled,
        bool Reduced,
        PetCompanionBinding.Action Action,
        PetShellGeometry.Module Module,
        PetDecorationLayout.Choice? Target,
        PetDecorationLayout.Box? Bounds,
        float Floor,
        bool Seam,
        bool YarnReverse,
        bool BoxReverse,
        bool HammockReverse);

    private readonly OverlayCompanionEventGate _gate = new();
    internal PetPixelPlayback Playback { get; } = new();
    /// <summary>
    /// _now only moves forward (see Clock); _highWater is the largest event id accepted for
    /// ordering; _phaseLast is the clock value up to which elapsed time has already been credited.
    /// </summary>
    private long _now, _highWater, _phaseLast;
    private bool _active, _paused, _recovering;
    /// <summary>
    /// Each entry shows Frame for Ticks units of _postElapsed; null means no post-play is running.
    /// </summary>
    private (int Frame, int Ticks)[]? _postSequence;
    private double _postElapsed;
    private BindingStamp? _binding;
    internal bool InPostPlay => _postSequence != null;
    internal bool IsAnimating => !_paused && (Playback.Playing || InPostPlay);
    internal int? PostPlayFrame
    {
        // Walks cumulative durations to find the current frame, e.g. [(1,10),(2,20)] at elapsed
        // 15: 15 is not below 10 but is below 30, so frame 2. Past the total it holds the last
        // frame.
        get
        {
            var sequence = _postSequence;
            if (sequence == null) return null;
            var start = 0;
            foreach (var segment in sequence)
            {
                start += segment.Ticks;
                if (_postElapsed < start) return segment.Frame;
            }
            return sequence[^1].Frame;
        }
    }
    internal string Decision { get; private set; } = "等待新事件";
    internal int Observed { get; private set; }
    internal int Accepted { get; private set; }

    /// <summary>
    /// Primes the gate with an empty, non-accepting observation at time zero before any real event
    /// reaches it.
    /// </summary>
    internal PetReactionScheduler() => _gate.Observe(System.Array.Empty<long>(), false, 0L);

    private void Clock(long now) => _now = System.Math.Max(_now, now);
    internal void Synchronize(PetCompanionBinding.Plan? plan, bool enabled, bool reduced)
    {
        // Missing plan values fall back to Hidden, defaults and false, so a null plan still yields
        // a comparable stamp.
        var binding = new BindingStamp(
            enabled,
            reduced,
            plan?.Action ?? PetCompanionBinding.Action.Hidden,
            plan?.Module ?? default,
            plan?.Target?.Choice,
            plan?.Target?.Bounds,
            plan?.Floor ?? 0f,
            plan?.Seam == true,
            plan?.YarnReverse == true,
            plan?.BoxReverse == true,
            plan?.HammockReverse == true);
        // Also true on the first call, when no stamp exists yet; Cancel then only resets idle
        // state.
        if (_binding != binding) Cancel();
        _binding = binding;
        // Playback modes are reapplied on every call, whether or not the stamp changed.
        Playback.ConfigureFeatherFollowup(plan?.Action is PetCompanionBinding.Action.Upper or PetCompanionBinding.Action.Lower);
        Playback.ConfigureYarn(plan?.Action == PetCompanionBinding.Action.Yarn);
        Playback.ConfigureBox(plan?.Action == PetCompanionBinding.Action.Box);
        Playback.ConfigureSisal(plan?.Action == PetCompanionBinding.Action.Sisal);
        Playback.ConfigureHammock(plan?.Action == PetCompanionBinding.Action.Hammock);
    }

    internal bool Observe(Event value, long now, bool eligible, bool reduced,
        bool history = false)
    {
        Clock(now);
        // Ticking first lets a playback that has just finished clear _active before this event is
        // judged.
        Tick(_now);
        Observed++;
        if (value.Id <= 0 || value.Id <= _highWater)
        {
            Decision = "重复或乱序事件：不重播";
            return false;
        }
        // The high-water mark advances even when the event is later refused, so a refused id is
        // never replayed.
        _highWater = value.Id;
        // Fresh means it happened no later than now and at most 5000 ms earlier.
        var fresh = value.OccurredAtMs <= _now &&
                    value.OccurredAtMs >= _now - 5000L;
        if (_active && _binding is { Enabled: true, Reduced: false } &&
            _binding.Value.Action == PetCompanionBinding.Action.Box)
        {
            // During a box action the gate still records the id but is told not to accept it, so
            // nothing is queued.
            _gate.Observe(new[] { value.Id }, false, _now);
            if (!history && fresh && eligible && !reduced && !_paused &&
                Playback.RequestBoxPeek(_now))
            {
                _phaseLast = _now;
                Decision = "新事件：探头后继续箱内休息，不重播、不排队";
            }
            else
            {
                Decision = "纸箱动作进行中：仅藏好时回应，不积压";
            }
            return false;
        }
        if (InPostPlay)
        {
            _gate.Observe(new[] { value.Id }, false, _now);
            // Only one recovery per post-play: while _recovering, further events are logged but
            // change nothing.
            if (!history && fresh && eligible && !reduced && !_paused && !_recovering)
            {
                // Recovery starts from the frame currently shown, and its timing restarts at zero.
                _postSequence = PetPostPlaySprites.RecoverySequence(PostPlayFrame!.Value);
                _postElapsed = 0;
                _phaseLast = _now;
                _recovering = true;
                Decision = "新事件：收爪关注，不重播玩球";
            }
            else
            {
                Decision = _paused ? "收尾已暂停：事件不积压" :
                    _recovering ? "正在收爪关注：不重启、不积压" : "无效或历史事件：保留当前收尾";
            }
            return false;
        }
        var accepts = !history && fresh && eligible && !reduced && !_active;
        // The gate sees every id, accepted or not; ready reflects its cooldown or burst rule for
        // accepted ones.
        var ready = _gate.Observe(new[] { value.Id }, accepts, _now);
        if (!accepts)
        {
            Decision = history ? "历史快照：不播放" : !fresh ? "过期或未来事件：不播放" :
                reduced ? "减少动态效果：不播放" : !eligible ? "当前无可用落脚面：不播放" :
                "动作进行中：不积压反应";
            return false;
        }
        if (!ready)
        {
            Decision = "冷却或连续事件：忽略本次反应，不补播";
            return false;
        }
        // If Playback refuses, _active stays false and the event counts as observed but not
        // accepted.
        _active = Playback.Event(_now, false);
        _paused = false;
        _phaseLast = _now;
        if (_active)
        {
            Accepted++;
            Decision = "新事件：播放一次";
        }
        return _active;
    }

    internal void Tick(long now)
    {
        Clock(now);
        if (_paused || !_active) return;
        // Clamped so delta never goes negative.
        var delta = System.Math.Max(0, _now - _phaseLast);
        _phaseLast = _now;
        if (InPostPlay)
        {
            AdvancePostPlay(delta);
            return;
        }
        var wasPlaying = Playback.Playing;
        // Read before Tick so the overshoot past the end can be carried on, e.g. remaining 30 and
        // delta 100 start post-play 70 in.
        var remaining = Playback.Duration - Playback.Elapsed;
        Playback.Tick(_now);
        if (Playback.Playing) return;
        // A post-play follows only a playback that was running and ran its full length while the
        // yarn action is bound; otherwise the scheduler goes idle.
        if (wasPlaying && Playback.Elapsed >= Playback.Duration && CanPostPlay)
        {
            StartPostPlay(System.Math.Max(0d, delta - remaining));
            return;
        }
        _active = false;
    }

    private bool CanPostPlay => _binding is { Enabled: true, Reduced: false } &&
                                _binding.Value.Action == PetCompanionBinding.Action.Yarn;

    private void StartPostPlay(double elapsed)
    {
        _active = true;
        _recovering = false;
        _postElapsed = 0;
        _phaseLast = _now;
        _postSequence = PetPostPlaySprites.NormalSequence;
        Decision = "玩球结束：整理爪子，安静休息";
        AdvancePostPlay(elapsed);
    }

    private void AdvancePostPlay(double delta)
    {
        _postElapsed += delta;
        // Callers only reach this with a sequence set; once elapsed covers the total of all Ticks,
        // everything resets to idle.
        if (_postElapsed < _postSequence!.Sum(c => c.Ticks)) return;
        _postSequence = null;
        _postElapsed = 0;
        _active = _recovering = false;
        Decision = "已回到停驻：等待新事件";
    }

    internal bool BeginHammockIdleReview(long now)
    {
        Clock(now);
        // Previews need an enabled, non-reduced hammock binding and no pause.
        if (_binding is not { Enabled: true, Reduced: false } ||
            _binding.Value.Action != PetCompanionBinding.Action.Hammock || _paused) return false;
        // Cancel runs before the playback is asked, so a refused preview still leaves the
        // scheduler idle.
        Cancel();
        if (!Playback.BeginHammockIdleReview(_now)) return false;
        _active = true;
        _phaseLast = _now;
        Decision = "验收预览：从吊床清醒休息开始";
        return true;
    }

    internal bool BeginHammockExitReview(long now)
    {
        Clock(now);
        if (_binding is not { Enabled: true, Reduced: false } ||
            _binding.Value.Action != PetCompanionBinding.Action.Hammock || _paused) return false;
        Cancel();
        if (!Playback.BeginHammockExitReview(_now)) return false;
        _active = true;
        _phaseLast = _now;
        Decision = "验收预览：从离开吊床开始";
        return true;
    }

    internal bool BeginBoxIdleReview(long now)
    {
        Clock(now);
        if (_binding is not { Enabled: true, Reduced: false } ||
            _binding.Value.Action != PetCompanionBinding.Action.Box || _paused) return false;
        Cancel();
        if (!Playback.BeginBoxIdleReview(_now)) return false;
        _active = true;
        _phaseLast = _now;
        Decision = "验收预览：从箱内待机开始";
        return true;
    }

    internal bool BeginBoxExitReview(long now)
    {
        Clock(now);
        if (_binding is not { Enabled: true, Reduced: false } ||
            _binding.Value.Action != PetCompanionBinding.Action.Box || _paused) return false;
        Cancel();
        if (!Playback.BeginBoxExitReview(_now)) return false;
        _active = true;
        _phaseLast = _now;
        Decision = "验收预览：从箱内转身开始出箱";
        return true;
    }

    internal bool BeginPostPlayReview(long now)
    {
        Clock(now);
        if (!CanPostPlay || _paused) return false;
        Cancel();
        // Starts a playback and ticks it to its end so the post-play begins from the finished
        // state; the scheduler clock itself does not advance.
        Playback.Event(_now, false);
        Playback.Tick(_now + Playback.Duration);
        StartPostPlay(0);
        return true;
    }

    internal void Pause(long now)
    {
        // Ticking first credits time up to the pause moment.
        Tick(now);
        if (!_active || _paused) return;
        // Post-play timing is kept here, so only a normal playback needs pausing.
        if (!InPostPlay) Playback.Pause(_now);
        _paused = true;
    }

    internal void Resume(long now)
    {
        Clock(now);
        if (!_active || !_paused) return;
        if (!InPostPlay) Playback.Resume(_now);
        // Moving _phaseLast to now keeps the paused interval out of the next delta.
        _phaseLast = _now;
        _paused = false;
    }

    internal void Cancel()
    {
        // The message changes only if something was running; _highWater, Observed and Accepted
        // survive a cancel.
        if (_active) Decision = "布局或设置变化：动作已取消，不补播";
        Playback.Reset();
        _active = _paused = _recovering = false;
        _postSequence = null;
        _postElapsed = 0;
        _phaseLast = _now;
    }
}
