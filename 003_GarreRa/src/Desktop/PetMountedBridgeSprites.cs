/*
 * Builds pet sprite variants as lists of 2×2 pixel patches. Each source sprite is first split into
 * a cell grid keyed by its top-left coordinates, the grid is edited, and the result is packed back
 * into patches sorted by row and then by column. Planted moves low foot-area runs of the idle
 * sprite sideways according to a contact depth. TuckedUpper removes the front of the upper-action
 * cat and replaces it with three claw rows, nudges a top strip in phase 1, and lowers the whole
 * sprite by 14.
 */
using GarreRa.Desktop;
namespace GarreRa.Desktop;

internal static class PetMountedBridgeSprites
{
    /// <summary>
    /// Each patch is split into 2-pixel steps, so a 4×2 patch at (10,20) yields cells (10,20) and
    /// (12,20). A later patch overwrites earlier cells at the same key.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> pixels)
    {
        var cells = new Dictionary<(int, int), uint>();
        foreach (var pixel in pixels)
        {
            for (var y = (int)pixel.Y; y < pixel.Y + pixel.Height; y += 2)
            for (var x = (int)pixel.X; x < pixel.X + pixel.Width; x += 2)
            {
                cells[(x, y)] = pixel.Color;
            }
        }
        return cells;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> Pack(Dictionary<(int X, int Y), uint> cells)
    {
        return cells.OrderBy(c => c.Key.Y).ThenBy(c => c.Key.X)
            .Select(c => new PetShellGeometry.Patch(c.Key.X, c.Key.Y, 2, 2, c.Value))
            .ToArray();
    }

    internal static IReadOnlyList<PetShellGeometry.Patch> Planted(PetIdleLife.Mood mood, int cel, float leftContact)
    {
        var rawStanding = PetIdleSprites.Local(mood, cel, 0, false);
        // Contact depth is rounded up to an even value and never goes below zero. For example, 3.2
        // gives ceil(1.6)*2 = 4.
        var yOffset = Math.Max(0, (int)Math.Ceiling(leftContact / 2f) * 2);

        var cells = Cells(rawStanding);
        // Only cells at row 58 or below and left of column 56 are treated as foot cells. They are
        // grouped by row so that each row is scanned for runs.
        var likelyFoot = cells.Where(c => c.Key.Y >= 58 && c.Key.X < 56)
            .GroupBy(c => c.Key.Y).ToArray();
        foreach (var row in likelyFoot)
        {
            var ordered = row.OrderBy(c => c.Key.X).ToArray();
            var start = 0;
            for (var i = 0; i < ordered.Length; i++)
            {
                // Cells exactly 2 apart belong to one contiguous run. A run ends at a gap or at
                // the end of the row.
                if (i + 1 < ordered.Length && ordered[i + 1].Key.X - ordered[i].Key.X == 2)
                {
                    continue;
                }
                var shift = Math.Max(0, yOffset - ordered[start].Key.X);
                if (shift > 0)
                {
                    // The whole run is removed before it is re-added at its new place, so moved
                    // cells never erase cells of the same run.
                    for (var k = start; k <= i; k++)
                    {
                        cells.Remove(ordered[k].Key);
                    }
                    for (var k = start; k <= i; k++)
                    {
                        cells[(ordered[k].Key.X + shift, ordered[k].Key.Y)] = ordered[k].Value;
                    }
                }
                start = i + 1;
            }
        }

        return Pack(cells);
    }

    internal static IReadOnlyList<PetShellGeometry.Patch> TuckedUpper(int phase)
    {
        var cells = Cells(PetPixelUpperAction.Cat(0));
        // Cells at column 44 or left of it and at row 44 or below are removed to make room for the
        // claw rows.
        foreach (var front in cells.Keys.Where(c => c.X <= 44 && c.Y >= 44).ToArray())
        {
            cells.Remove(front);
        }
        var cream = 15787730u;
        var deep = 13680549u;
        void Claw(int x, int y, int width, uint color)
        {
            for (var px = 0; px < width; px += 2)
            {
                cells[(x + px, y)] = color;
            }
        }
        Claw(40, 44, 8, cream);
        Claw(40, 46, 8, cream);
        Claw(40, 48, 8, deep);
        // In phase 1 the top strip (columns 18 to 24, rows up to 14) moves 2 pixels right. It is
        // removed first so that overlapping cells are not lost.
        if (phase == 1)
        {
            var moved = cells.Where(c => c.Key.X >= 18 && c.Key.X <= 24 && c.Key.Y <= 14).ToArray();
            foreach (var front in moved)
            {
                cells.Remove(front.Key);
            }
            foreach (var front in moved)
            {
                cells[(front.Key.X + 2, front.Key.Y)] = front.Value;
            }
        }
        return Pack(cells).Select(p => p with { Y = p.Y + 14 }).ToArray();
    }
}
