/*
 * Schedules preview events along a repeating 90,000-unit timeline measured from the time given to
 * Enable. Each Tick call walks past every plan entry reached since the previous call. It reports
 * at most one kind: the last entry reached that is no more than 500 units late, and only while
 * eligible.
 */
namespace GarreRa.Desktop;

internal sealed class PetPreviewFlow
{
    internal enum Kind
    {
        Notice,
        EventOne,
        EventTwo,
        Chat
    }

    private static readonly (int At, Kind Kind)[] Plan =
    [
        (4000, Kind.Notice),
        (8000, Kind.EventOne),
        (9500, Kind.EventTwo),
        (16000, Kind.Chat),
        (26000, Kind.Chat),
        (35000, Kind.Notice)
    ];
    private long _started;
    private long _cycle;
    private int _index;
    private bool _enabled;

    /// <summary>
    /// Restarts the timeline at now. Disabling also clears the position.
    /// </summary>
    internal void Enable(bool enabled, long now)
    {
        _enabled = enabled;
        _started = now;
        _cycle = 0;
        _index = 0;
    }

    internal Kind? Tick(long now, bool eligible)
    {
        if (!_enabled || now < _started)
        {
            return null;
        }

        var elapsed = now - _started;
        var cycle = elapsed / 90_000;
        // When a new cycle begins, the plan is walked again from the start.
        if (cycle != _cycle)
        {
            _cycle = cycle;
            _index = 0;
        }

        var position = elapsed % 90_000;
        Kind? due = null;
        // Entries passed while not eligible, or more than 500 units late, are used up without
        // firing. For example, elapsed 95,000 gives position 5,000, so the Notice at 4000 is 1000
        // late and is skipped.
        while (_index < Plan.Length && position >= Plan[_index].At)
        {
            var item = Plan[_index++];
            if (eligible && position - item.At <= 500)
            {
                due = item.Kind;
            }
        }

        return due;
    }
}
