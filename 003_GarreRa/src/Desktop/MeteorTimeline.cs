namespace GarreRa.Desktop;

/// <summary>
/// The keyframes of the startup hint's meteor animation, by the part they move (".c-card",
/// ".c-text", ".c-edge", the four meteors ".c-m1" to ".c-m4", the four mark shards ".c-nw",
/// ".c-ne", ".c-sw", ".c-se" and their ".c-tail-*", ".c-star", ".c-glint"), over the card's
/// 8000 ms. Shards fly in and join into the mark by 1150 ms, the card opens from the right edge,
/// the text settles by 1800 ms and the scan line crosses by 2150 ms; nothing moves between
/// <see cref="GameStartupHintCard.ReadAt"/> and <see cref="GameStartupHintCard.ExitAt"/>, then
/// the card folds back to the edge.
/// </summary>
internal sealed class MeteorTimeline
{
    private static readonly MeteorState Hidden = new(0, 0, 0, 1, 0, 0, 0, 0);
    private readonly Dictionary<string, (double At, MeteorState State)[]> _parts = new(StringComparer.Ordinal);

    internal MeteorTimeline()
    {
        var shown = Hidden with { Opacity = 1 };
        _parts[".c-card"] = [(0, shown with { Left = 1 }), (900, shown with { Left = 1 }), (1500, shown), (6700, shown), (7400, shown with { Left = 1 })];
        _parts[".c-text"] = [(1300, Hidden with { X = 12 }), (1800, shown), (6700, shown), (7000, Hidden)];
        _parts[".c-edge"] = [(1400, Hidden), (1450, shown), (2100, shown with { X = 274 }), (2150, Hidden with { X = 274 })];
        for (var meteor = 0; meteor < 4; meteor++)
        {
            var start = meteor * 120d;
            _parts[$".c-m{meteor + 1}"] = [(start, Hidden with { X = -60, Y = -40, Angle = 33 }), (start + 150, shown with { X = -40, Y = -27, Angle = 33 }),
                (start + 600, Hidden with { X = 20, Y = 14, Angle = 33 })];
        }
        foreach (var (name, x, y) in new[] { ("nw", -40d, -40d), ("ne", 40d, -40d), ("sw", -40d, 40d), ("se", 40d, 40d) })
        {
            _parts[".c-" + name] = [(300, Hidden with { X = x, Y = y }), (450, shown with { X = x * .8, Y = y * .8 }), (1000, shown), (1100, Hidden)];
            _parts[".c-tail-" + name] = [(300, Hidden), (450, Hidden with { Opacity = .8 }), (950, Hidden)];
        }
        _parts[".c-star"] = [(1000, Hidden with { Scale = .8 }), (1150, shown), (6700, shown), (7300, Hidden with { Scale = .9 })];
        _parts[".c-glint"] = [(1050, Hidden with { Scale = .4 }), (1200, shown with { Scale = 1.2, Angle = 45, Glow = 1 }), (1500, Hidden with { Scale = .6, Angle = 90 })];
    }

    /// <summary>
    /// The state of <paramref name="selector"/> at <paramref name="time"/> ms, linear between its
    /// keyframes and held before the first and after the last; an unknown part is hidden.
    /// </summary>
    internal MeteorState Sample(string selector, double time)
    {
        if (!_parts.TryGetValue(selector, out var frames)) return Hidden;
        if (time <= frames[0].At) return frames[0].State;
        for (var index = 1; index < frames.Length; index++)
        {
            var (at, state) = frames[index];
            if (time > at) continue;
            var (from, previous) = frames[index - 1];
            var t = (time - from) / (at - from);
            double Lerp(double a, double b) => a + (b - a) * t;
            return new(Lerp(previous.Opacity, state.Opacity), Lerp(previous.X, state.X), Lerp(previous.Y, state.Y),
                Lerp(previous.Scale, state.Scale), Lerp(previous.Angle, state.Angle), Lerp(previous.Left, state.Left),
                Lerp(previous.Right, state.Right), Lerp(previous.Glow, state.Glow));
        }
        return frames[^1].State;
    }
}
