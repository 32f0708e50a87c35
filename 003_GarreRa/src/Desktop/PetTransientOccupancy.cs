/*
 * Merges transient boxes into one bounding box that persists across calls within the same epoch. A
 * new epoch or an empty list drops the held box. Boxes with non-finite values or non-positive size
 * are skipped, and the result holds at most one box.
 */
namespace GarreRa.Desktop;

internal sealed class PetTransientOccupancy
{
    private long _epoch = -1;
    private PetDecorationLayout.Box? _held;
    internal PetDecorationLayout.Box? Current => _held;

    internal IReadOnlyList<PetDecorationLayout.Box> Update(long epoch, IReadOnlyList<PetDecorationLayout.Box> bounds)
    {
        if (epoch != _epoch) { _held = null; _epoch = epoch; }
        if (bounds.Count == 0) { _held = null; return []; }
        foreach (var raw in bounds)
        {
            if (!float.IsFinite(raw.X) || !float.IsFinite(raw.Y) || !float.IsFinite(raw.W) || !float.IsFinite(raw.H) || raw.W <= 0 || raw.H <= 0) continue;
            if (_held is not { } held) { _held = raw; continue; }
            var x = Math.Min(held.X, raw.X);
            var y = Math.Min(held.Y, raw.Y);
            // Union of the two boxes: held (0,0,10,10) and raw (5,5,10,10) give (0,0,15,15).
            _held = new(x, y, Math.Max(held.X + held.W, raw.X + raw.W) - x, Math.Max(held.Y + held.H, raw.Y + raw.H) - y);
        }
        return _held is { } output ? [output] : [];
    }
}
