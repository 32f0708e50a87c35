using System.Globalization;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The health reader's opt-in diagnostics: what the reader does (capture started or stopped, idle
/// with its reason, the ring shown or hidden, the tile search restarted) as it happens, and every
/// ten seconds a summary of the reads (how many, how many on fresh frames, the recognizer's states,
/// the hold outcomes, read time, guard trips and ring changes). Each line goes to the given writer.
/// </summary>
internal sealed class SelfHealthDiagnostics(Action<string> write)
{
    public const double SummarySeconds = 10;

    private readonly Dictionary<string, int> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<SelfHealthHoldOutcome, int> _outcomes = [];
    private double _windowStart = double.NaN;
    private int _reads, _fresh, _evidence, _keptAfterGap, _waitingForSize, _offHome, _dropsStarted, _dropsShown, _dropsAbandoned, _ringDrops, _ringRises, _nearFull;
    private double _milliseconds;
    private string? _idle;

    public void Tick(double now)
    {
        if (double.IsNaN(_windowStart)) _windowStart = now;
        if (now - _windowStart < SummarySeconds) return;
        if (_reads > 0)
            Write(now, $"reads={_reads} fresh={_fresh} evidence={_evidence} avgMs={_milliseconds / _reads:0.0} "
                + $"states={Join(_states)} hold={Join(_outcomes)} gapKept={_keptAfterGap} waitingForSize={_waitingForSize} "
                + $"offHomeRejected={_offHome} bigDrop={_dropsStarted}/{_dropsShown}/{_dropsAbandoned} ring=-{_ringDrops}/+{_ringRises} nearFull={_nearFull}");
        _windowStart = now;
        _states.Clear(); _outcomes.Clear();
        _reads = _fresh = _evidence = _keptAfterGap = _waitingForSize = _offHome = _dropsStarted = _dropsShown = _dropsAbandoned = _ringDrops = _ringRises = _nearFull = 0;
        _milliseconds = 0;
    }

    /// <summary>The reader sleeps for <paramref name="reason"/>; a repeat of the same reason is not written again.</summary>
    public void Idle(double now, string reason)
    {
        if (_idle == reason) return;
        _idle = reason;
        Write(now, "idle " + reason);
    }

    public void CaptureStarted(double now)
    {
        _idle = null;
        Write(now, "capture started");
    }

    public void CaptureStopped(double now, string reason) => Write(now, "capture stopped " + reason);

    public void Read(double now, bool fresh, string state, bool evidence, SelfHealthHoldOutcome outcome, double milliseconds, bool keptAfterGap, bool waitingForSize)
    {
        _reads++;
        if (fresh) _fresh++;
        if (evidence) _evidence++;
        if (keptAfterGap) _keptAfterGap++;
        if (waitingForSize) _waitingForSize++;
        _milliseconds += milliseconds;
        _states[state] = _states.GetValueOrDefault(state) + 1;
        _outcomes[outcome] = _outcomes.GetValueOrDefault(outcome) + 1;
    }

    public void Guards(bool offHomeRejected, bool bigDropStarted, bool bigDropShown, bool bigDropAbandoned)
    {
        if (offHomeRejected) _offHome++;
        if (bigDropStarted) _dropsStarted++;
        if (bigDropShown) _dropsShown++;
        if (bigDropAbandoned) _dropsAbandoned++;
    }

    public void Ring(double now, bool shown) => Write(now, shown ? "ring shown" : "ring hidden");

    public void RingChange(bool drop, bool nearFull)
    {
        if (drop) _ringDrops++; else _ringRises++;
        if (nearFull) _nearFull++;
    }

    public void TileSearchRestarted() => write("tile search restarted");

    private void Write(double now, string text) => write(now.ToString("0.000", CultureInfo.InvariantCulture) + " " + text);

    private static string Join<TKey>(Dictionary<TKey, int> counts) where TKey : notnull
        => string.Join(',', counts.Select(static pair => $"{pair.Key}:{pair.Value}"));
}
