/*
 * Issues strictly increasing account generation numbers under a lock. Observe raises the
 * high-water mark without using up a value. Next returns one above the larger of that mark and the
 * caller's value.
 */
namespace GarreRa.HostRuntime.Lifecycle;

internal sealed class AccountGenerationSequence
{
    private readonly object _gate = new();
    private long _last;
    internal void Observe(long generation)
    {
        if (generation < 0) throw new ArgumentOutOfRangeException(nameof(generation));
        lock (_gate) _last = Math.Max(_last, generation);
    }
    internal long Next(long generation)
    {
        if (generation < 0) throw new ArgumentOutOfRangeException(nameof(generation));
        lock (_gate)
        {
            var baseline = Math.Max(_last, generation);
            // With _last at 7, Next(3) returns 8 and Next(12) returns 13, leaving 13 as the new
            // mark. At long.MaxValue it throws instead of wrapping to a negative value.
            return _last = baseline == long.MaxValue ? throw new InvalidOperationException("Account generation sequence is exhausted.") : baseline + 1;
        }
    }
}
