/*
 * Decides whether the appearance of new rows should trigger a reaction. It compares the positive
 * row ids visible now with those from the previous call, and the first call only records a
 * baseline. An arrival passes only if it is eligible, comes 2500 ms or more after the previous
 * arrival, and comes 8000 ms or more after the last approval.
 */
namespace GarreRa.Desktop;

internal sealed class OverlayCompanionEventGate
{
    private readonly HashSet<long> _seen = [];
    private bool _primed;
    private long? _lastArrival;
    private long? _lastReaction;
    private long _now;

    internal bool Observe(IEnumerable<long> visibleRowIds, bool eligible, long nowMs)
    {
        _now = Math.Max(_now, nowMs);
        var visible = visibleRowIds.Where(id => id > 0).ToHashSet();
        var newVisibleArrival = visible.Any(id => !_seen.Contains(id));
        _seen.Clear();
        _seen.UnionWith(visible);
        if (!_primed) { _primed = true; return false; }
        if (!newVisibleArrival) return false;
        // Every arrival updates the arrival time, even a rejected one, so a burst of arrivals
        // under 2500 ms apart keeps suppressing itself.
        var singleUserTurn = _lastArrival is not { } at || _now - at >= 2500;
        _lastArrival = _now;
        if (!eligible || !singleUserTurn || _lastReaction is { } reaction && _now - reaction < 8000) return false;
        _lastReaction = _now;
        return true;
    }

    internal void Reset()
    {
        _seen.Clear(); _primed = false; _lastArrival = _lastReaction = null; _now = 0;
    }
}
