// Local player's health reader. Captures the HUD while enabled and the game is readable, otherwise sleeps.
// Each tick: reads a fresh capture, keeps short gaps, publishes rings.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Runs a background loop that repeatedly calls Step to read the player's health ring from captured
/// HUD frames. Step checks the enabled, running and foreground callbacks and loads the model once.
/// It then opens a frame source under _gate and passes each new frame through the recognizer, the
/// full-health hold and the short-gap keeper. The result is published through Publish, which skips
/// unchanged readings. Dispose cancels under _publishGate and coordinates with the thread through
/// _cancelOwner so that exactly one side disposes the cancellation source.
/// </summary>
internal sealed class SelfHealthReadingService : IDisposable
{
    public const double DefaultReadsPerSecond = 8.0;

    private readonly Func<bool> _enabled;
    private readonly Func<bool> _gameRunning;
    private readonly Func<bool> _gameForeground;
    private readonly Func<HudHealthModel> _loadModel;
    private readonly IHudFrameSourceFactory _sources;
    private readonly Action<SelfHealthReading> _publish;
    private readonly Func<SelfHealthState> _lifeState;
    private readonly TimeProvider _time;
    private readonly double _readsPerSecond;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly object _publishGate = new();
    /// <summary>
    /// Time of the current Step, reused by Publish and StopCapture for diagnostics because they
    /// take no time argument.
    /// </summary>
    private double _now;
    private Thread? _thread;
    /// <summary>
    /// Handshake over who disposes _stop: 0 means undecided, 1 means the thread's finally ran
    /// first, and 2 means Dispose gave up waiting and left the release to the thread.
    /// </summary>
    private int _cancelOwner;
    private int _disposed;
    private SelfHealthReading _last = SelfHealthReading.None;
    private HudHealthModel? _model;
    private bool _modelTried;
    private HudHealthRecognizer? _recognizer;
    private IHudFrameSource? _source;
    private HudPanelFrame? _frame;
    /// <summary>
    /// Compared against Environment.TickCount64 milliseconds, not against the Step clock.
    /// </summary>
    private long _nextSourceAttempt;
    /// <summary>
    /// Starts at negative infinity so that a failed or repeated capture before any fresh frame
    /// always counts as stale.
    /// </summary>
    private double _lastFrameAt = double.NegativeInfinity;
    private const double StaleAfterSeconds = 2;

    internal bool CancellationReleased { get; private set; }
    internal int SourcesCreated { get; private set; }
    internal int SourcesDisposed { get; private set; }
    internal bool Capturing { get { lock (_gate) return _source is not null; } }
    internal bool ModelAvailable => _model is not null;
    internal SelfHealthReading LastReading => _last;
    internal bool StopRequested => _stop.IsCancellationRequested;
    internal Action? OnDisposeEntering { get; init; }
    internal HudHealthRecognizer? Recognizer => _recognizer;
    internal TimeSpan IdlePoll { get; init; } = TimeSpan.FromMilliseconds(500);
    internal TimeSpan RetryAfterFailure { get; init; } = TimeSpan.FromSeconds(5);
    internal Func<SelfHealthLife>? Life { get; init; }
    internal SelfHealthDiagnostics? Diagnostics { get; init; }

    internal SelfHealthReadableSizes? ReadableSizes { get; init; }

    // Whether the game log currently shows a session.
    internal Func<bool>? LogLive { get; init; }
    internal const double LogCheckSeconds = 0.5;
    internal const double LogNotLiveSeconds = 2;
    private double _logCheckedAt = double.NegativeInfinity;
    /// <summary>
    /// NaN while the log is live or has not yet been seen not-live; otherwise holds the time the
    /// current not-live stretch began.
    /// </summary>
    private double _logNotLiveSince = double.NaN;
    private bool _logNotLive;

    internal SelfHealthFullHold Hold => _hold;
    private readonly SelfHealthFullHold _hold = new();

    /// <summary>
    /// Last life revision that reset the recognizer's estimate and the gap keeper.
    /// </summary>
    private long _lifeReset;
    private bool _factsSynced;
    private bool _resyncOnCapture;
    private bool _spawnResetPending;
    private long _joinsSeen;
    private long _lifeStartSeen;
    private int _clearRun;
    private (int Width, int Height) _lastSize;
    /// <summary>
    /// Two consecutive clear digit images are needed before the current capture size is recorded as
    /// readable.
    /// </summary>
    internal const int ClearImagesToRecordSize = 2;
    internal const float ClearUnitsDigitAt = 0.8f;
    private bool _readLast;
    private double _readLastAt = double.NegativeInfinity;
    private const double ContinuousWithinSeconds = 0.5;
    private readonly SelfHealthShortGap _gap = new();

    public SelfHealthReadingService(
        Func<bool> enabled,
        Func<bool> gameRunning,
        Func<bool> gameForeground,
        Func<HudHealthModel> loadModel,
        IHudFrameSourceFactory sources,
        Action<SelfHealthReading> publish,
        Func<SelfHealthState>? lifeState = null,
        TimeProvider? time = null,
        double readsPerSecond = DefaultReadsPerSecond)
    {
        _enabled = enabled;
        _gameRunning = gameRunning;
        _gameForeground = gameForeground;
        _loadModel = loadModel;
        _sources = sources;
        _publish = publish;
        _lifeState = lifeState;
        _time = time ?? TimeProvider.System;
        // Clamped so that, for example, 60 becomes 30 and 0.5 becomes 1, keeping the read interval
        // between 1/30 s and 1 s.
        _readsPerSecond = Math.Clamp(readsPerSecond, 1, 30);
    }

    public void Start()
    {
        // A second call to Start does nothing once the thread exists.
        if (_thread is not null)
            return;

        // A background thread, so it does not keep the process alive at exit.
        _thread = new Thread(Run) { IsBackground = true, Name = "self-health-reader", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    private void Run()
    {
        var token = _stop.Token;
        var wake = token.WaitHandle;
        // Seconds between reads; the default of 8 gives 0.125 s.
        var readInterval = 1 / _readsPerSecond;
        var started = _time.GetTimestamp();
        try
        {
            while (!token.IsCancellationRequested)
            {
                TimeSpan wait;
                try
                {
                    // Step receives seconds since the loop started, measured by the TimeProvider;
                    // while capturing it waits the read interval, otherwise the idle poll (500 ms
                    // by default).
                    wait = Step(_time.GetElapsedTime(started).TotalSeconds)
                        ? TimeSpan.FromSeconds(readInterval)
                        : IdlePoll;
                }
                catch (Exception)
                {
                    // Any exception from Step drops the source, blanks the ring and backs off for
                    // RetryAfterFailure (5 s by default).
                    StopCapture("failed");
                    Publish(SelfHealthReading.None);
                    wait = RetryAfterFailure;
                }

                // The wait handle is signalled by cancellation, so Dispose wakes the loop at once
                // instead of waiting out the interval.
                if (wake.WaitOne(wait))
                    return;
            }
        }
        finally
        {
            StopCapture("stopping");
            PublishFinal(SelfHealthReading.None);
            // If Dispose already stored 2, it has handed the release to this thread; otherwise
            // storing 1 tells Dispose to release it itself.
            if (Interlocked.CompareExchange(ref _cancelOwner, 1, 0) == 2)
                ReleaseCancellation();
        }
    }

    // Testable core. Returns true while capture is still running.
    internal bool Step(double nowSeconds)
    {
        _now = nowSeconds;
        // True only if the previous Step produced a read within 0.5 s; for example, a read at 10.0
        // and now 10.4 gives true. Clearing _readLast means any early return below breaks
        // continuity for the next Step.
        var gapContinuous = _readLast && nowSeconds - _readLastAt <= ContinuousWithinSeconds;
        _readLast = false;
        SafeDiagnostics(d => d.Tick(nowSeconds));
        // Life facts are taken once on the first Step; after that only a resync or a join or
        // revision change updates them.
        if (!_factsSynced)
            SyncFacts(SafeLife());
        NoteLogLive(nowSeconds);
        // The first failing check decides the reason: disabled wins over not running, which wins
        // over not in the foreground.
        var offReason = !SafeBool(_enabled) ? "off"
            : !SafeBool(_gameRunning) ? "not-running"
            : !SafeBool(_gameForeground) ? "not-readable"
            : null;
        // A resync is due once the game is back after being off or not running, even if it is
        // still not readable.
        var resync = _resyncOnCapture && offReason is null or "not-readable";
        if (resync)
        {
            _resyncOnCapture = false;
            SyncFacts(SafeLife());
        }

        if (offReason is not null)
        {
            // A game that is only not readable keeps the hold's memory; being off or not running
            // forgets it and schedules a resync.
            if (offReason != "not-readable")
            {
                _hold.Forget(SafeLife());
                _resyncOnCapture = true;
            }
            StopCapture(offReason);
            Publish(SelfHealthReading.None);
            return false;
        }

        if (!_modelTried)
        {
            // The model is loaded only once; if loading throws, _model stays null and every later
            // Step idles with "no-model".
            _modelTried = true;
            try { _model = _loadModel(); } catch (Exception) { _model = null; }
        }

        if (_stop.IsCancellationRequested)
            return false;

        if (_model is null)
        {
            SafeDiagnostics(d => d.Idle(nowSeconds, "no-model"));
            Publish(SelfHealthReading.None);
            return false;
        }

        IHudFrameSource? source;
        lock (_gate)
        {
            if (_source is null)
            {
                // After TryCreate returns null, no new source is tried until RetryAfterFailure has
                // passed.
                if (Environment.TickCount64 < _nextSourceAttempt)
                    source = null;
                else
                {
                    _source = _sources.TryCreate();
                    if (_source is null)
                    {
                        _nextSourceAttempt = Environment.TickCount64
                            + (long)RetryAfterFailure.TotalMilliseconds;
                    }
                    else
                    {
                        SourcesCreated++;
                        // The recognizer and frame buffer are created with the first source and
                        // reused by every later one.
                        _recognizer ??= new HudHealthRecognizer(_model);
                        _frame ??= new HudPanelFrame();
                        SafeDiagnostics(d => d.CaptureStarted(nowSeconds));
                    }
                }
            }
            source = _source;
        }

        // Checked again after taking the source so that a source created while Dispose runs is
        // released here.
        if (_stop.IsCancellationRequested)
        {
            StopCapture("stopping");
            return false;
        }

        if (source is null)
        {
            SafeDiagnostics(d => d.Idle(nowSeconds, "no-source"));
            Publish(SelfHealthReading.None);
            return false;
        }

        var readStarted = Stopwatch.GetTimestamp();
        var captured = source.TryCapture(_frame);
        if (_stop.IsCancellationRequested)
            return false;
        var life = SafeLife();
        // Being away, being dead or a new life revision means an older reading no longer applies.
        var lifeMoved = life.Presence == SelfHealthPresence.Away
            || life.Dead
            || life.Revision != _hold.Revision;
        if (!captured)
        {
            // A lost target ends capture; SafeLost treats a throwing source as lost.
            if (SafeLost(source)) { StopCapture("lost"); Publish(SelfHealthReading.None); return false; }
            // A size change counts only after a valid size has been recorded.
            var sizeChanged = SelfHealthReadableSizes.Valid(_lastSize)
                && SafeSize(source) != _lastSize;
            // For example, a last frame at 5.0 and now 7.1 is more than 2 s old, so the ring is
            // blanked while capture keeps running.
            if (lifeMoved || sizeChanged || nowSeconds - _lastFrameAt > StaleAfterSeconds)
                Publish(SelfHealthReading.None); // never display a stale reading
            return true;
        }
        var fresh = SafeNew(source);
        if (!fresh)
        {
            if (lifeMoved || nowSeconds - _lastFrameAt > StaleAfterSeconds)
                Publish(SelfHealthReading.None);
            return true;
        }
        _lastFrameAt = nowSeconds;
        var size = SafeSize(source);
        NoteSize(size);
        var currentLife = SafeLife();
        // A new join restarts the tile search; if LifeStart has not moved yet, or the player is
        // not in the universe, a second restart waits for LifeStart to change.
        if (currentLife.Joins != _joinsSeen)
        {
            _joinsSeen = currentLife.Joins;
            _spawnResetPending = currentLife.LifeStart == _lifeStartSeen
                || currentLife.Presence != SelfHealthPresence.InUniverse;
            RestartTileSearch();
        }
        else if (_spawnResetPending && currentLife.LifeStart != _lifeStartSeen)
        {
            _spawnResetPending = false;
            RestartTileSearch();
        }
        _lifeStartSeen = currentLife.LifeStart;
        // A new life revision clears the gap and the recognizer's estimate, and reports an
        // abandoned big drop if one was pending.
        if (currentLife.Revision != _lifeReset)
        {
            _lifeReset = currentLife.Revision;
            _gap.Clear();
            var pending = _recognizer.Filter.BigDropPending;
            _recognizer.ResetEstimate();
            if (pending) SafeDiagnostics(d => d.Guards(false, false, false, true));
        }
        // _recognizer is not null here because a source is only kept after the branch that creates
        // the recognizer.
        var sample = _recognizer.Process(_frame, nowSeconds, _readsPerSecond);
        var scanStarted = sample.State is not ("black" or "not_found");
        NoteDigits(sample, size);
        var atReadable = SafeReadableAt(size);
        // A folded-full sample passes no display value and leaves the hold to decide from its
        // evidence and state.
        var raw = _hold.Next(
            sample.FoldedFull ? null : sample.Display, sample.Evidence, scanStarted,
            sample.State == "black", fresh, sample.FrameDigits,
            currentLife, nowSeconds, gapContinuous,
            sample.FrameRing, atReadable, true);
        // The gap keeper can carry the previous value over a short empty stretch when the hold
        // reports AlreadyFull or Raised.
        var (shown, keptAfterGap) = _gap.Next(raw, _hold.Last, _hold.Injured, nowSeconds, _hold.DropKept);
        _readLast = true;
        _readLastAt = nowSeconds;
        var milliseconds = Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds;
        var waitingForSize = _hold.NewLifeWaitingForSize;
        SafeDiagnostics(d => d.Read(nowSeconds, fresh, sample.State,
            sample.Evidence && sample.Display.HasValue, _hold.Last, milliseconds, keptAfterGap, waitingForSize));
        SafeDiagnostics(d => d.Guards(
            sample.OffHomeRejected, sample.BigDropStarted, sample.BigDropShown,
            sample.BigDropAbandoned));
        // Dead or away from the life callback overrides the reading; dead publishes 0, otherwise
        // the state is Live only when a value is shown.
        var lifeState = _lifeState?.Invoke() ?? SelfHealthState.Unknown;
        var state = lifeState is SelfHealthState.Dead or SelfHealthState.Away
            ? lifeState
            : shown.HasValue ? SelfHealthState.Live : SelfHealthState.Unknown;
        var value = lifeState == SelfHealthState.Dead ? 0 : shown;
        Publish(new SelfHealthReading(value, state, _time.GetUtcNow()));
        return true;
    }

    private void Publish(SelfHealthReading reading)
    {
        lock (_publishGate)
        {
            // Normal publishes stop once cancellation is requested; Dispose cancels under this
            // same lock, so none can slip in afterwards.
            if (_stop.IsCancellationRequested)
                return;

            PublishLocked(reading);
        }
    }

    /// <summary>
    /// Ignores cancellation, so the closing None still reaches the subscriber.
    /// </summary>
    private void PublishFinal(SelfHealthReading reading)
    {
        lock (_publishGate)
            PublishLocked(reading);
    }

    private void PublishLocked(SelfHealthReading reading)
    {
        // Readings with the same value as the last one are dropped, so the subscriber only sees
        // changes.
        if (reading.SameValueAs(_last))
            return;

        var (previousKind, previousFill) = _last.ToVisor();
        var (nextKind, nextFill) = reading.ToVisor();
        var previousShown = previousKind != SelfHealthVisorKind.Hidden;
        var nowShown = nextKind != SelfHealthVisorKind.Hidden;
        _last = reading;
        var now = _now;
        // Diagnostics record the ring appearing or disappearing, or, while it stays alive, a rise
        // or drop flagged as near full when either fill is at or above 0.979999.
        if (previousShown != nowShown)
            SafeDiagnostics(d => d.Ring(now, nowShown));
        else if (previousKind == SelfHealthVisorKind.Alive
            && nextKind == SelfHealthVisorKind.Alive
            && nextFill != previousFill)
        {
            var nearFull = Math.Max(previousFill, nextFill) >= 0.979999f;
            var drop = nextFill < previousFill;
            SafeDiagnostics(d => d.RingChange(drop, nearFull));
        }
        // Subscriber exceptions are swallowed so they cannot end the read loop.
        try { _publish(reading); } catch (Exception) { }
    }

    internal const int NearFullAt = 98;

    /// <summary>
    /// Takes the source out under _gate and disposes it outside the lock, then resets the
    /// recognizer, the staleness clock, the gap and the clear-image run so that the next source
    /// starts fresh.
    /// </summary>
    private void StopCapture(string reason)
    {
        IHudFrameSource? source;
        lock (_gate)
        {
            source = _source;
            _source = null;
        }

        var now = _now;
        if (source is null)
        {
            SafeDiagnostics(d => d.Idle(now, reason));
            return;
        }

        try
        {
            source.Dispose();
        }
        catch (Exception)
        {
            // ignored
        }

        SourcesDisposed++;
        SafeDiagnostics(d => d.CaptureStopped(now, reason));
        if (_recognizer?.Filter.BigDropPending == true)
            SafeDiagnostics(d => d.Guards(false, false, false, true));
        _recognizer?.Reset();
        _lastFrameAt = double.NegativeInfinity;
        _gap.Clear();
        _clearRun = 0;
    }

    /// <summary>
    /// Aligns the join and life-start counters with the current facts so that existing values do
    /// not count as a new join; being away leaves a spawn reset pending.
    /// </summary>
    private void SyncFacts(SelfHealthLife life)
    {
        _factsSynced = true;
        _hold.Forget(life);
        _joinsSeen = life.Joins;
        _lifeStartSeen = life.LifeStart;
        _spawnResetPending = life.Presence == SelfHealthPresence.Away;
    }

    /// <summary>
    /// For example, a non-black sample whose frame digits and network output are both 57, with
    /// three non-empty probability arrays each peaking at or above 0.8, counts as clear.
    /// </summary>
    internal static bool ClearDigitImage(HudHealthSample sample) =>
        sample.State != "black"
        && sample.FrameDigits is >= 1 and <= 100
        && sample.CnnRaw == sample.FrameDigits
        && sample.Probs is { Length: 3 } probabilities
        && probabilities.All(place => place is { Length: > 0 }
            && place.Max() >= ClearUnitsDigitAt);

    /// <summary>
    /// The first valid size only records itself; any later change also restarts the tile search.
    /// Every change clears the gap and the clear run.
    /// </summary>
    internal void NoteSize((int Width, int Height) size)
    {
        if (size == _lastSize)
            return;
        var hadSize = SelfHealthReadableSizes.Valid(_lastSize);
        _lastSize = size;
        _clearRun = 0;
        _gap.Clear();
        if (hadSize)
            RestartTileSearch();
    }

    /// <summary>
    /// Any unclear image resets the run to 0; from the second clear image in a row on, each clear
    /// image adds the size to the readable set.
    /// </summary>
    internal void NoteDigits(HudHealthSample sample, (int Width, int Height) size)
    {
        _clearRun = ClearDigitImage(sample) ? _clearRun + 1 : 0;
        if (_clearRun >= ClearImagesToRecordSize)
            SafeReadable(r => r.Add(size));
    }

    private void RestartTileSearch()
    {
        if (_recognizer?.Filter.BigDropPending == true)
            SafeDiagnostics(d => d.Guards(false, false, false, true));
        _recognizer?.Reset();
        _gap.Clear();
        SafeDiagnostics(d => d.TileSearchRestarted());
    }
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch (Exception) { return false; } }

    /// <summary>
    /// Polls the log at most every 0.5 s, and the not-live state must last 2 s. For example, a
    /// first not-live check at 10.0 and checks at 10.5, 11.0 and 11.5 mark it at 12.0; the 1e-9
    /// absorbs floating-point error. Once marked, a new life still open in the hold is ended.
    /// </summary>
    private void NoteLogLive(double now)
    {
        var live = LogLive;
        if (live is null || now - _logCheckedAt < LogCheckSeconds)
            return;
        _logCheckedAt = now;
        if (SafeBool(live))
        {
            _logNotLiveSince = double.NaN;
            _logNotLive = false;
            return;
        }
        if (double.IsNaN(_logNotLiveSince))
            _logNotLiveSince = now;
        if (now - _logNotLiveSince < LogNotLiveSeconds - 1e-9)
            return;
        _logNotLive = true;
        if (_hold.NewLife)
        {
            _hold.EndNewLife();
            _gap.Clear();
        }
    }
    /// <summary>
    /// Each Safe helper turns an exception into a fixed default: size (0,0), lost true, new frame
    /// false, life Unknown, readable false.
    /// </summary>
    private static (int Width, int Height) SafeSize(IHudFrameSource s) { try { return s.CaptureSize; } catch (Exception) { return (0, 0); } }
    private void SafeReadable(Action<SelfHealthReadableSizes> use)
    { var rs = ReadableSizes; if (rs is not null) try { use(rs); } catch (Exception) { } }
    private bool SafeReadableAt((int Width, int Height) size)
    { try { return ReadableSizes?.Contains(size) ?? false; } catch (Exception) { return false; } }
    private SelfHealthLife SafeLife() { try { return Life?.Invoke() ?? SelfHealthLife.Unknown; } catch (Exception) { return SelfHealthLife.Unknown; } }
    private void SafeDiagnostics(Action<SelfHealthDiagnostics> use)
    { var d = Diagnostics; if (d is not null) try { use(d); } catch (Exception) { } }
    private static bool SafeLost(IHudFrameSource s) { try { return s.TargetLost; } catch (Exception) { return true; } }
    private static bool SafeNew(IHudFrameSource s) { try { return s.LastFrameWasNew; } catch (Exception) { return false; } }

    public void Dispose()
    {
        // Only the first call does anything.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        OnDisposeEntering?.Invoke();
        lock (_publishGate)
            _stop.Cancel();

        // Never started: clean up and release on the calling thread.
        if (_thread is null)
        {
            StopCapture("stopping");
            PublishFinal(SelfHealthReading.None);
            ReleaseCancellation();
            return;
        }

        // Waits up to 3 s unless called from the reader thread itself; a clean join means the
        // thread's finally has run, so the release happens here.
        if (!ReferenceEquals(_thread, Thread.CurrentThread) && _thread.Join(TimeSpan.FromSeconds(3)))
        {
            ReleaseCancellation();
            return;
        }

        // After a timeout or a call from the reader thread, storing 2 hands the release to the
        // thread; if the thread already stored 1, it is released here.
        if (Interlocked.CompareExchange(ref _cancelOwner, 2, 0) == 1)
            ReleaseCancellation();
    }

    private void ReleaseCancellation()
    {
        _stop.Dispose();
        CancellationReleased = true;
    }

    /// <summary>
    /// True when the thread was never started or has finished.
    /// </summary>
    internal bool Stopped => _thread is null || !_thread.IsAlive;
}
