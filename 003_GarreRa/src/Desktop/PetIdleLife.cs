
/*
 * Runs a seeded state machine for the overlay cat's idle life. Callers set the space with
 * Configure, ResumeAt or RebindAt, report notifications through Event, and advance time with Tick.
 * They then read X, Right, State, Cel and Micro to draw, and NextSampleDelayMs says how soon the
 * next Tick would change anything visible. _clock only moves forward. Enter resets per-state
 * timers and draws random durations, so the same seed and call sequence reproduce the same
 * behaviour.
 */
namespace GarreRa.Desktop;

/// <summary>Domain-free timing and shelves for the overlay cat's visible rest life.</summary>
internal sealed class PetIdleLife
{
    private readonly Random _random;
    /// <summary>
    /// Cumulative millisecond ends of the eight stretch cels. The last value, 2600, is also the
    /// stretch's total length.
    /// </summary>
    internal static readonly int[] StretchEnds = [180, 380, 620, 920, 1660, 1980, 2240, 2600];
    internal enum Mood { Hidden, Awake, Drowsy, Asleep, Rising, Walking, Settling, Waking, Alert, Stretching }
    private readonly OverlayCompanionEventGate _gate = new();
    private readonly List<long> _sleepEvents = [];
    /// <summary>
    /// _eventId holds the highest event id accepted so far, and _clock holds the latest time seen.
    /// </summary>
    private long _eventId, _clock;
    /// <summary>
    /// A _reactionAge of 1000 lies past every reaction window, so no reaction shows until Event
    /// sets it to zero.
    /// </summary>
    private double _elapsed, _wait, _microWait, _microAge, _reactionAge = 1000, _sleepVisual;
    private int _microKind, _microChoice, _sleepReaction;
    private bool _pending, _reduced, _wakeForEvent, _stretchAfterWake;
    /// <summary>
    /// A NaN _previous never equals a stop, so the return-trip filter in ChooseDestination then
    /// excludes nothing.
    /// </summary>
    private float _target, _startX, _previous = float.NaN;
    private int _walkCel;
    internal float X { get; private set; }
    internal bool Right { get; private set; }
    internal Mood State { get; private set; }
    internal bool StandingAlert { get; private set; }
    internal PetIdleSpace Space { get; private set; } = new("", 0, [], []);
    internal bool Paused { get; set; }
    /// <summary>
    /// Sleep cycles 18 cels at 200 ms each, so 3700 ms of sleep gives cel 18 % 18 = 0. Rising,
    /// Settling and Waking step a cel every 180 ms and stop at cel 2.
    /// </summary>
    internal int Cel => State == Mood.Walking ? _walkCel : State == Mood.Asleep ? (int)(_sleepVisual / 200) % 18 : State == Mood.Stretching ? StretchCel() : State is Mood.Rising or Mood.Settling or Mood.Waking ? Math.Min(2, (int)(_elapsed / 180)) : 0;
    /// <summary>
    /// Counts only sleep events within 20 s of the latest clock reading.
    /// </summary>
    internal int SleepEventCount => _sleepEvents.Count(t => t >= _clock - 20000);
    private int StretchCel()
    {
        // Picks the first cel whose end lies ahead, so 700 ms gives cel 3. Past 2600 ms it holds
        // the last cel.
        var i = Array.FindIndex(StretchEnds, end => _elapsed < end);
        return i >= 0 ? i : StretchEnds.Length - 1;
    }
    internal int Micro { get; private set; }
    internal int Visits { get; private set; }
    internal string LastEvent { get; private set; } = "等待事件";
    internal bool Reduced => _reduced;
    /// <summary>
    /// Returns the milliseconds until the nearest upcoming change in state or frame, never more
    /// than 200 or less than 1. When nothing animates it returns the 200 ms default.
    /// </summary>
    internal int NextSampleDelayMs
    {
        get
        {
            if (Paused || _reduced || State == Mood.Hidden) return 200;
            double delay = 200;
            // Due keeps the smallest remaining time, rounded up so sampling never lands just
            // before a boundary. End finds the first boundary still ahead of an age.
            void Due(double remaining) => delay = Math.Min(delay, Math.Max(1, Math.Ceiling(remaining)));
            void End(double age, int[] ends)
            {
                foreach (var end in ends) if (age < end) { Due(end - age); return; }
            }
            if (State is Mood.Awake or Mood.Drowsy or Mood.Asleep) Due(_wait - _elapsed);
            if (State is Mood.Awake or Mood.Drowsy)
            {
                // _microKind 0 means waiting for the next small animation. Otherwise the
                // animation's frame boundaries are scheduled.
                if (_microKind == 0) Due(_microWait);
                else if (_microKind == 1) End(_microAge, [180]);
                else End(_microAge, [120, 360, 500]);
            }
            if (State == Mood.Asleep)
            {
                Due(200 - _sleepVisual % 200);
                if (_sleepReaction > 0) End(_reactionAge, [160, 480, 640]);
            }
            // Schedules both the next 180 ms cel step and the 540 ms end of the transition.
            if (State is Mood.Rising or Mood.Settling or Mood.Waking) { Due(180 - _elapsed % 180); Due(540 - _elapsed); }
            if ((State is Mood.Waking or Mood.Stretching) && Micro != 0) End(_reactionAge, [400]);
            if (State == Mood.Walking) Due(100 - _elapsed);
            if (State == Mood.Stretching) End(_elapsed, StretchEnds);
            if (State == Mood.Alert)
            {
                // A sitting alert that has not yet advanced asks for a tick after 1 ms.
                if (!StandingAlert && _elapsed == 0) Due(1);
                else if (!StandingAlert) End(_elapsed, [140, 360, 520, 900, 1080, 1400]);
                else Due(1400 - _elapsed);
            }
            return (int)delay;
        }
    }

    /// <summary>
    /// A fixed default seed makes the random timings repeatable.
    /// </summary>
    internal PetIdleLife(int seed = 731)
    {
        _random = new(seed);
        _gate.Observe([], false, 0);
    }
    /// <summary>
    /// Awake waits 22–45 s, Drowsy 16–32 s and Asleep 60–180 s, because Next's upper bound is
    /// exclusive. Every call draws at least one random number, so extra calls change later timings.
    /// Sleep events and the stretch flag are kept through Waking and Stretching, which need them.
    /// </summary>
    private void Enter(Mood state)
    {
        State = state; _elapsed = 0; Micro = 0;
        _wait = state == Mood.Awake ? _random.Next(22000, 45001)
            : state == Mood.Drowsy ? _random.Next(16000, 32001)
            : state == Mood.Asleep ? _random.Next(60000, 180001) : 0;
        _microWait = _random.Next(5000, 13001); _microAge = 0; _microKind = 0; _reactionAge = 1000;
        _sleepReaction = 0;
        if (state is Mood.Hidden or Mood.Awake or Mood.Asleep) { _sleepEvents.Clear(); _stretchAfterWake = false; }
        if (state == Mood.Asleep) _sleepVisual = 0;
    }
    /// <summary>
    /// Forces the cat straight into sleep. The call is ignored while the cat is hidden, reduced or
    /// paused.
    /// </summary>
    internal void BeginSleepReview()
    {
        if (State == Mood.Hidden || _reduced || Paused) return;
        _pending = false;
        StandingAlert = false;
        Enter(Mood.Asleep);
        LastEvent = "睡眠样例：等待新事件";
    }
    /// <summary>
    /// The space counts as continuous only if its key, floor and place list all match. On a reset
    /// or first configuration, X starts at the stop nearest the middle place: places [10,30,50]
    /// pick the stop closest to 30. A floor change, or an X that is no longer a place, hides the
    /// cat instead.
    /// </summary>
    internal void Configure(PetIdleSpace space, bool reduced, long now, bool reset = false)
    {
        _clock = Math.Max(_clock, now);
        // Preserve motion for that same pet floor.
        var continuousSpace = Space.Key == space.Key && Space.Floor == space.Floor && Space.Places.SequenceEqual(space.Places);
        var previous = Space;
        Space = space;
        if (!continuousSpace || reset)
        {
            _pending = false;
            _previous = float.NaN;
            if (space.Places.Count == 0) { Enter(Mood.Hidden); return; }
            if (reset || previous.Key.Length == 0) X = space.Stops.OrderBy(x => Math.Abs(x - space.Places[space.Places.Count / 2])).First();
            else if (previous.Floor != space.Floor || !space.Places.Contains(X)) { Enter(Mood.Hidden); return; }
            Right = false;
            Enter(Mood.Awake);
        }
        // Toggling reduced motion restarts the cat awake, or hidden if there are no places.
        if (_reduced != reduced)
        {
            _pending = false;
            Enter(space.Places.Count == 0 ? Mood.Hidden : Mood.Awake);
        }
        _reduced = reduced;
    }
    internal bool Event(long id, long occurredAt, long now, bool important = false)
    {
        // Ids must strictly increase. Repeated or older ids are rejected before the gate sees
        // them.
        if (id <= _eventId) { LastEvent = "重复事件：不重播"; return false; }
        _eventId = id;
        var eligible = State != Mood.Hidden && !_reduced && !Paused
            && occurredAt <= now && occurredAt >= now - 5000;
        // The gate observes every new id, including ineligible ones. An eligible event must have
        // occurred within the last 5 s and not in the future.
        var allowed = _gate.Observe([id], eligible, now);
        if (!eligible) { LastEvent = "过期、暂停或不可见：不补播"; return false; }
        if (State == Mood.Asleep)
        {
            // A third event within 20 s wakes the cat into a stretch, for example events at 1 s, 9
            // s and 15 s. The first and second events only trigger the sleep reactions.
            _sleepEvents.RemoveAll(t => t < now - 20000);
            _sleepEvents.Add(occurredAt);
            if (_sleepEvents.Count >= 3)
            {
                _stretchAfterWake = true;
                _wakeForEvent = true;
                StandingAlert = false; Enter(Mood.Waking);
                LastEvent = "20 秒内第三次事件：醒来伸懒腰";
            }
            else
            {
                _sleepReaction = _sleepEvents.Count;
                _reactionAge = 0;
                Micro = _sleepReaction == 1 ? 8 : 9;
                LastEvent = _sleepReaction == 1 ? "第一次：耳朵动了动，继续睡" : "第二次：眯眼看一下，继续睡";
            }
            return true;
        }
        // Events during the wake-and-stretch sequence only flick the ears and do not restart it.
        if (State == Mood.Stretching || (State == Mood.Waking && _stretchAfterWake))
        {
            _reactionAge = 0;
            Micro = 8;
            LastEvent = "已经察觉：继续当前睡醒动作，不重播";
            return true;
        }
        // An important event bypasses the gate's refusal only while the cat is drowsy.
        if (!allowed && !(important && State == Mood.Drowsy)) { LastEvent = "冷却或连续事件：不补播"; return false; }
        LastEvent = important ? "重要事件：唤起注意" : "新事件：原地关注";
        // While rising or walking, the alert is deferred through _pending, and the walking loop
        // later turns it into a standing alert.
        if (State is Mood.Rising or Mood.Walking) { _pending = true; return true; }
        _pending = false; StandingAlert = false;
        _wakeForEvent = State is Mood.Drowsy or Mood.Asleep;
        Enter(_wakeForEvent ? Mood.Waking : Mood.Alert);
        return true;
    }
    private bool ChooseDestination()
    {
        // Candidate stops must be at least 24 units away and reachable. The previous start stop is
        // avoided unless it is the only candidate. If there are none, the method returns false
        // without changing state.
        var stops = Space.Stops.Where(x => Math.Abs(x - X) >= 24 && Space.CanWalk(X, x)).ToArray();
        if (stops.Length == 0) return false;
        var distinct = stops.Where(x => x != _previous).ToArray();
        if (distinct.Length > 0) stops = distinct;
        _target = stops[_random.Next(stops.Length)];
        Right = _target > X;
        Enter(Mood.Rising);
        return true;
    }
    internal void Tick(long now, bool shortWait = false)
    {
        // Scheduling gaps are not elapsed cat life.
        var delta = Math.Clamp(now - _clock, 0, 250);
        _clock = Math.Max(_clock, now);
        if (Paused || _reduced || State == Mood.Hidden) return;
        // In rest states, shortWait runs state timers 12 times faster: a 250 ms delta adds 3000
        // ms.
        var sleepRespond = State is Mood.Awake or Mood.Drowsy or Mood.Asleep && shortWait;
        _elapsed += delta * (sleepRespond ? 12 : 1);
        if (State is Mood.Asleep or Mood.Waking or Mood.Stretching)
        {
            _reactionAge += delta;
            if (State == Mood.Asleep)
            {
                _sleepVisual += delta;
                _sleepEvents.RemoveAll(t => t < now - 20000);
                // A first reaction shows Micro 8 for 640 ms. A second shows 9 until 160 ms, then
                // 10 until 480 ms, then 8 until 640 ms.
                Micro = _reactionAge switch
                {
                    < 160 => 8 + (_sleepReaction == 2 ? 1 : 0),
                    < 480 when _sleepReaction == 2 => 10,
                    < 640 when _sleepReaction > 0 => 8,
                    _ => 0,
                };
            }
            else if (_reactionAge >= 400) Micro = 0;
        }
        if (State is Mood.Awake or Mood.Drowsy)
        {
            if (_microKind == 0)
            {
                _microWait -= delta * (shortWait ? 4 : 1);
                if (_microWait <= 0)
                {
                    _microChoice++;
                    // Successive choices yield kinds 2, 5, 1, 2, 2, 1, 2, 5, 1 and so on. Kind 1
                    // is a single 180 ms beat.
                    _microKind = _microChoice % 3 == 0 ? 1 : (_microChoice % 2 == 1 ? 2 : 5);
                    _microAge = 0;
                }
            }
            else _microAge += delta;
            if (_microKind == 1) Micro = _microAge < 180 ? 1 : 0;
            else if (_microKind > 1) Micro = _microAge < 120 ? _microKind : _microAge < 360 ? _microKind + 1 : _microAge < 500 ? _microKind : 0;
            // Once the animation ends, the next one waits a fresh 7–15 s.
            if (_microKind > 0 && Micro == 0)
            {
                _microKind = 0;
                _microWait = _random.Next(7000, 15001);
            }
        }
        if (State == Mood.Alert && !StandingAlert)
        {
            // Ear-open, watchful beats, then head lift/look just like the
            // broadly compatible sitting alert cycle in the shared sheet.
            Micro = _elapsed < 140 ? 2 : _elapsed < 360 ? 3 : _elapsed < 520 ? 2
                : _elapsed < 900 ? 0 : _elapsed < 1080 ? 1 : 0;
        }
        switch (State)
        {
            // When the wait ends, the cat becomes drowsy three times in four. Otherwise it tries
            // to walk, and becomes drowsy anyway if no destination exists.
            case Mood.Awake: if (_elapsed >= _wait && (_random.Next(4) != 0 || !ChooseDestination())) Enter(Mood.Drowsy); break;
            case Mood.Drowsy: if (_elapsed >= _wait) Enter(Mood.Asleep); break;
            // A natural wake clears the event flag, so Waking ends in a walk or in Awake rather
            // than an alert.
            case Mood.Asleep: if (_elapsed >= _wait) { _wakeForEvent = false; Enter(Mood.Waking); } break;
            case Mood.Waking:
                if (_elapsed >= 540)
                {
                    if (_stretchAfterWake)
                    {
                        Enter(Mood.Stretching);
                        LastEvent = "醒来：伸展前爪和后背";
                    }
                    else if (_wakeForEvent)
                    {
                        StandingAlert = false; Enter(Mood.Alert); LastEvent = "已抬头关注";
                    }
                    else if (!ChooseDestination()) Enter(Mood.Awake);
                }
                break;
            case Mood.Stretching:
                if (_elapsed >= StretchEnds[^1])
                {
                    Enter(Mood.Awake);
                    LastEvent = "伸展结束，保持清醒休息";
                }
                break;
            // A standing alert, raised mid-walk, ends in Settling. A sitting alert returns to
            // Awake.
            case Mood.Alert: if (_elapsed >= 1400) { Enter(StandingAlert ? Mood.Settling : Mood.Awake); StandingAlert = false; } break;
            case Mood.Rising: if (_elapsed >= 540) { _walkCel = 0; Enter(Mood.Walking); } break;
            case Mood.Walking:
                // Each 100 ms of elapsed time moves the cat 2 units toward the target. A blocked
                // step settles it, and a pending alert fires on every fourth walk cel.
                while (_elapsed >= 100)
                {
                    _elapsed -= 100;
                    var next = X + Math.Sign(_target - X) * 2;
                    if (!Space.CanWalk(X, next)) { Enter(Mood.Settling); break; }
                    X = next;
                    _walkCel = (_walkCel + 1) % 8;
                    if (_pending && _walkCel % 4 == 0) { _pending = false; StandingAlert = true; Enter(Mood.Alert); break; }
                    if (X == _target)
                    {
                        // Records the stop nearest the walk's start, so the next destination
                        // avoids going straight back.
                        _previous = Space.Stops.OrderBy(x => Math.Abs(x - _startX)).FirstOrDefault();
                        Visits++;
                        Enter(Mood.Settling);
                        break;
                    }
                }
                break;
            case Mood.Settling: if (_elapsed >= 540) Enter(Mood.Awake); break;
        }
        // Runs on every tick spent Rising, so _startX holds the position where the walk began.
        if (State == Mood.Rising) _startX = X;
    }
    internal bool ResumeAt(PetIdleSpace space, float x, bool right, bool reduced, long now)
    {
        _clock = Math.Max(_clock, now);
        _pending = false;
        StandingAlert = false;
        // Restores the saved position only when the current key and floor match and x is still a
        // place. Otherwise the cat is hidden and false is returned.
        if (Space.Key != space.Key || Space.Floor != space.Floor || !space.Places.Contains(x))
        {
            Enter(Mood.Hidden);
            return false;
        }
        Space = space; X = x; Right = right; _reduced = reduced; _previous = float.NaN;
        Enter(Mood.Awake);
        return true;
    }

    // Preserve an existing pose/direction whenever a bound object merely moves.
    internal bool RebindAt(PetIdleSpace space, float x, bool right, bool reduced, long now, bool preserve)
    {
        // Unlike ResumeAt, this ignores key and floor and fails without any change if x is not a
        // place. With preserve set, the pose survives unless reduced motion changed or the cat was
        // hidden, although a cat in motion still settles.
        _clock = Math.Max(_clock, now);
        if (!space.Places.Contains(x)) return false;
        Space = space; X = x; Right = right;
        _pending = false; StandingAlert = false;
        var reducedChanged = _reduced != reduced;
        _reduced = reduced;
        if (!preserve || reducedChanged || State == Mood.Hidden) Enter(reduced ? Mood.Awake : Mood.Settling);
        else if (State is Mood.Rising or Mood.Walking) Enter(Mood.Settling);
        return true;
    }
    internal void Hide(long now)
    {
        _clock = Math.Max(_clock, now);
        _pending = false; StandingAlert = false;
        Enter(Mood.Hidden);
    }
    internal void UpdateClearance(PetIdleSpace space)
    {
        Space = space;
        // Replaces the space without resetting state. A walk whose target is no longer reachable
        // settles in place.
        if (State is Mood.Rising or Mood.Walking && !space.CanWalk(X, _target)) Enter(Mood.Settling);
    }
}
