/*
 * Times code blocks per segment. Measure snapshots the timestamp and the thread's allocated bytes
 * into a Scope, and disposing the Scope adds the deltas to per-segment totals. Reset bumps a
 * generation counter, so scopes opened earlier are ignored when they close. SetEnabled always
 * resets. Snapshot converts ticks to milliseconds, and AssertContract exercises these rules.
 */
using System.Diagnostics;

namespace GarreRa.Desktop;

/// <summary>
/// Bounded instrumentation for the renderer thread. Segment totals are inclusive wall time plus
/// bytes allocated on the measuring thread; measurements started before a reset are discarded.
/// </summary>
internal sealed class PetPerformanceObservation
{
    /// <summary>
    /// The enum values index the three five-slot arrays, so a new member needs larger arrays.
    /// </summary>
    internal enum Segment { Tick, Binding, Scene, Barrage, Cat }
    internal bool Enabled { get; private set; }
    /// <summary>
    /// Each Scope stores this value, and any mismatch at Dispose discards its measurement.
    /// </summary>
    private int _generation;
    private readonly long[] _calls = new long[5], _ticks = new long[5], _bytes = new long[5];

    internal void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        Reset();
    }

    internal void Reset()
    {
        _generation++;
        Array.Clear(_calls); Array.Clear(_ticks); Array.Clear(_bytes);
    }

    /// <summary>
    /// When disabled, the default Scope has a null owner, so disposing it records nothing and reads
    /// no counters.
    /// </summary>
    internal Scope Measure(Segment segment) => Enabled
        ? new Scope(this, segment, _generation, Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread())
        : default;

    private void Record(Segment segment, int generation, long ticks, long bytes)
    {
        // A scope opened while enabled is also dropped if observation was turned off before it
        // closed.
        if (!Enabled || generation != _generation) return;
        int i = (int)segment;
        // Negative deltas are clamped to 0 so the totals never decrease.
        _calls[i]++; _ticks[i] += Math.Max(0, ticks); _bytes[i] += Math.Max(0, bytes);
    }

    internal object Snapshot() => new
    {
        Enabled,
        Units = "inclusive wall milliseconds and renderer-thread allocated bytes; nested segments must not be summed",
        Segments = Enum.GetValues<Segment>().Select(s => new
        {
            Name = s.ToString(),
            Count = _calls[(int)s],
            TotalWallMilliseconds = _ticks[(int)s] * 1_000.0 / Stopwatch.Frequency,
            AverageWallMilliseconds = _calls[(int)s] == 0 ? 0.0 : _ticks[(int)s] * 1_000.0 / Stopwatch.Frequency / _calls[(int)s],
            AllocatedBytes = _bytes[(int)s]
        }).ToArray()
    };

    internal static void AssertContract()
    {
        var target = new PetPerformanceObservation();
        using (target.Measure(Segment.Tick)) GC.KeepAlive(new byte[4096]);
        if (target._calls.Any(c => c != 0)) throw new Exception("Disabled observer counted normal work");
        target.SetEnabled(true);
        // The inner Tick closes first, and Scene's totals include Tick's time and bytes.
        using (target.Measure(Segment.Scene))
        using (target.Measure(Segment.Tick)) GC.KeepAlive(new byte[4096]);
        if (target._calls[(int)Segment.Tick] != 1 || target._calls[(int)Segment.Scene] != 1 ||
            target._bytes[(int)Segment.Tick] < 4096 || target._ticks.Any(t => t < 0))
            throw new Exception("Observer lost actual nested work or allocation units");
        var lateDisposal = target.Measure(Segment.Cat);
        // The scope opened before Reset carries the old generation, so its Dispose must leave
        // every count at zero.
        target.Reset(); lateDisposal.Dispose();
        if (target._calls.Any(c => c != 0)) throw new Exception("Pre-reset measurement leaked into a new comparison window");
        target.SetEnabled(false);
        using (target.Measure(Segment.Binding)) GC.KeepAlive(new byte[4096]);
        if (target._calls.Any(c => c != 0)) throw new Exception("Disabled or reset observer retained stale measurements");
    }

    internal readonly struct Scope(PetPerformanceObservation? owner, Segment segment, int generation, long ticks, long bytes) : IDisposable
    {
        public void Dispose()
        {
            // Records elapsed ticks and allocated bytes since Measure, using the generation
            // captured at that time.
            if (owner is not null) owner.Record(segment, generation, Stopwatch.GetTimestamp() - ticks, GC.GetAllocatedBytesForCurrentThread() - bytes);
        }
    }
}
