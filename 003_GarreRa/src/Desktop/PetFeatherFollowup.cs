/*
 * Builds per-frame pixel patch lists for the cat's arm and feathered-tail follow-up over frames 13
 * to 21. Cat returns patches from two lazily built caches, one per variant, and Feather picks tail
 * offsets from small per-frame tables and passes them to the shared feather drawing. Build
 * repaints a base cat sheet onto a half-resolution grid: it blanks the paw corner, paints a
 * per-frame arm shape over it and emits 2×2 patches.
 */
namespace GarreRa.Desktop;

/// <summary>Shared tail and masked-paw artwork for the one-tail variant.</summary>
internal static class PetFeatherFollowup
{
    internal const int FrameCount = 22;

    /// <summary>
    /// The clamp maps any frame onto the nine cached entries: frame 15 gives index 2, and frames
    /// below 13 or above 21 reuse the first or last entry.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame, bool upper) => (upper ? Upper : Lower).Value[Math.Clamp(frame - 13, 0, 8)];
    internal static IReadOnlyList<PetShellGeometry.Patch> Feather(int frame, bool upper)
    {
        // Both tables use the same clamped index as Cat. The upper and lower back-tail rows differ
        // only in their first two entries.
        var tailBack = upper ? new[] { 1, 0, 0, -2, -1, 0, 0, 1, 0 } : new[] { 2, 1, 0, -2, -1, 0, 0, 1, 0 };
        var tailFront = new[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        var index = Math.Clamp(frame - 13, 0, 8);
        return PetPixelAction.DrawFeather(tailBack[index], tailFront[index], upper ? 6 : 20);
    }
    /// <summary>
    /// Coordinates are half-resolution grid cells, not source pixels. Build leaves cells inside
    /// this corner empty, so only the arm painted afterwards appears there.
    /// </summary>
    internal static bool PawRegion(int x, int y, bool upper) => upper ? x <= 15 && y >= 30 : x <= 10 && y >= 25;

    /// <summary>
    /// Each cache is built once, on first use, for frames 13 through 21, which gives the nine
    /// entries Cat indexes.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Upper = new(() => Enumerable.Range(13, 9).Select(f => Build(f, true)).ToArray());
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Lower = new(() => Enumerable.Range(13, 9).Select(f => Build(f, false)).ToArray());

    private static IReadOnlyList<PetShellGeometry.Patch> Build(int frame, bool upper)
    {
        var pixels = upper ? PetPixelUpperAction.Cat(4) : PetPixelAction.Cat(5);
        var owner = new Dictionary<(int, int), uint>();
        foreach (var pixel in pixels)
        {
            // Each source rectangle is halved onto every grid cell it overlaps. For example X=3,
            // Width=2 spans x=1 while x<2.5, so cells 1 and 2. Later pixels overwrite a cell's
            // colour, so the last rectangle wins.
            for (var y = (int)pixel.Y / 2; y < (pixel.Y + pixel.Height) / 2f; y++)
            {
                for (var x = (int)pixel.X / 2; x < (pixel.X + pixel.Width) / 2f; x++)
                {
                    if (!PawRegion(x, y, upper)) owner[(x, y)] = pixel.Color;
                }
            }
        }

        // Each tuple is (row, first column, last column), both inclusive. Frames 13, 18 and 21
        // share a shape, and frame 20 falls through to the default.
        var arm = frame switch
        {
            13 or 18 or 21 => upper ? new[] { (30, 10, 15), (31, 10, 14), (32, 11, 14), (33, 11, 13) } : new[] { (25, 7, 10), (26, 6, 10), (27, 7, 9) },
            14 => upper ? new[] { (30, 10, 15), (31, 9, 14), (32, 9, 13), (33, 10, 12) } : new[] { (25, 6, 10), (26, 5, 10), (27, 6, 9) },
            15 => upper ? new[] { (30, 10, 15), (31, 9, 14), (32, 8, 13), (33, 7, 12), (34, 8, 11) } : new[] { (25, 6, 10), (26, 4, 10), (27, 3, 8), (28, 4, 7) },
            16 => upper ? new[] { (30, 10, 15), (31, 9, 14), (32, 8, 13), (33, 8, 12) } : new[] { (25, 6, 10), (26, 4, 10), (27, 4, 8) },
            17 => upper ? new[] { (30, 10, 15), (31, 10, 14), (32, 10, 13) } : new[] { (25, 7, 10), (26, 6, 10), (27, 6, 9) },
            19 => upper ? new[] { (30, 10, 15), (31, 9, 14), (32, 9, 13), (33, 8, 12), (34, 7, 11) } : new[] { (25, 7, 10), (26, 5, 10), (27, 4, 9), (28, 3, 7) },
            _ => upper ? new[] { (30, 10, 15), (31, 10, 14), (32, 9, 13), (33, 10, 13) } : new[] { (25, 7, 10), (26, 6, 10), (27, 5, 9) },
        };
        foreach (var (row, from, to) in arm)
        {
            // The last cell of each arm row gets a separate edge colour, and the rest of the row
            // gets the fill colour.
            for (var x = from; x <= to; x++) owner[(x, row)] = x == to ? 0x574d49u : 0xf0e6d2u;
        }
        // The arm's final row is then repainted across its whole span with a third colour,
        // overwriting that row's edge cell.
        var (ackRow, ackFrom, ackTo) = arm[^1];
        for (var x = ackFrom; x <= ackTo; x++) owner[(x, ackRow)] = 0xd0bfa5u;
        // On frames 16 and 20 one outline cell is moved down a row, but only if that cell
        // currently holds the outline colour. Its old spot is filled with the fill colour.
        if (frame is 16 or 20)
        {
            var x = upper ? 9 : 10;
            var y = upper ? 19 : 16;
            if (owner.TryGetValue((x, y), out var outline) && outline == 0x342f35u)
            {
                owner[(x, y)] = 0xf0e6d2u;
                owner[(x, y + 1)] = 0x342f35u;
            }
        }
        // Sorting by row and then column gives a fixed drawing order. Coordinates are doubled back
        // to source pixels as 2×2 patches.
        return owner.OrderBy(p => p.Key.Item2).ThenBy(p => p.Key.Item1)
            .Select(p => new PetShellGeometry.Patch(p.Key.Item1 * 2, p.Key.Item2 * 2, 2, 2, p.Value)).ToArray();
    }
}
