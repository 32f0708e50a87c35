/*
 * Builds twelve animation frames from two head poses of another idle sprite on a half-resolution
 * cell grid. Phases 0 and 1 only shift those patches, and phases 2, 10 and 11 move single cells.
 * Phases 3 to 9 bend the head by baton and chest offsets and layer it with Chest and Hydrant
 * shapes. SealCoat fills gaps that open between moved neighbors, and Pack turns the cells back
 * into 2×2 patches; frames are built once, on first use.
 */
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetSisalSprites
{
    internal const int FrameCount = 12;
    private const uint Cream = 0xF0E6D2u, Pad = 0xD0BFA5u, Far = 0x81716Eu, Eye = 0x342F35u;
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(() => Enumerable.Range(0, FrameCount).Select(Build).ToArray());

    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int phase) => Frames.Value[Math.Clamp(phase, 0, FrameCount - 1)];

    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> patches)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        foreach (var patch in patches)
        {
            for (var y = (int)patch.Y / 2; y < (patch.Y + patch.Height) / 2; y++)
            {
                for (var x = (int)patch.X / 2; x < (patch.X + patch.Width) / 2; x++) cells[(x, y)] = patch.Color;
            }
        }
        return cells;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> Pack(Dictionary<(int X, int Y), uint> cells)
        => cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value)).ToArray();

    private static IReadOnlyList<PetShellGeometry.Patch> Build(int phase)
    {
        if (phase == 0)
        {
            // Shifting by 8 and -64 pixels equals the 4-column, -32-row offset the cell-based
            // phases add, so all frames line up.
            return PetIdleSprites.Local(PetIdleLife.Mood.Awake).Select(p => p with { X = p.X + 8, Y = p.Y - 64 }).ToArray();
        }
        var filmHead = PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 1);
        if (phase == 1) return filmHead.Select(p => p with { X = p.X + 8, Y = p.Y - 64 }).ToArray();
        var eyes = Cells(filmHead);
        if (phase is 2 or 10 or 11)
        {
            var moved = new Dictionary<(int X, int Y), uint>();
            var targets = new Dictionary<(int X, int Y), (int X, int Y)>();
            foreach (var cell in eyes)
            {
                int shiftX = 0, shiftY = 0;
                // Phase 2 shifts only rows above 25: columns up to 23 by (-1,-2), columns 24 to 27
                // by (-1,-1), and columns 18 to 21 in rows up to 9 one more column left.
                if (phase == 2 && cell.Key.Y < 25)
                {
                    if (cell.Key.X <= 23)
                    {
                        shiftX = -1;
                        shiftY = -2;
                    }
                    else if (cell.Key.X <= 27)
                    {
                        shiftX = -1;
                        shiftY = -1;
                    }
                    if (cell.Key.X is >= 18 and <= 21 && cell.Key.Y <= 9) shiftX--;
                }
                if (phase == 10 && cell.Key.X >= 38 && cell.Key.Y <= 12) shiftX = -1;
                var target = (cell.Key.X + 4 + shiftX, cell.Key.Y - 32 + shiftY);
                // When two cells land on one target, the later one is kept. Phase 11 turns the eye
                // cells Cream here and redraws them as three-cell rows after SealCoat, so those
                // rows replace whatever is there.
                moved[target] = phase == 11 && cell.Value == Eye ? Cream : cell.Value;
                targets[cell.Key] = target;
            }
            SealCoat(eyes, targets, moved);
            if (phase == 11)
            {
                foreach (var side in eyes.Where(p => p.Value == Eye).GroupBy(p => p.Key.X < 14))
                {
                    var eyeX = side.Max(p => p.Key.X) + 4;
                    var eyeY = side.Max(p => p.Key.Y) - 32;
                    for (var offset = -1; offset <= 1; offset++) moved[(eyeX + offset, eyeY)] = Eye;
                }
            }
            return Pack(moved);
        }
        int batonX, batonY, chestX, chestY;
        Dictionary<(int X, int Y), uint> hail;
        Dictionary<(int X, int Y), (int X, int Y)> centers;
        switch (phase)
        {
            case 3: (batonX, batonY, chestX, chestY) = (-4, -8, -7, -8); break;
            case 4: (batonX, batonY, chestX, chestY) = (-4, -10, -8, -9); break;
            case 5: (batonX, batonY, chestX, chestY) = (-4, -10, -8, -9); break;
            case 6: (batonX, batonY, chestX, chestY) = (-4, -10, -8, -9); break;
            case 7: (batonX, batonY, chestX, chestY) = (-4, -10, -8, -9); break;
            case 8: (batonX, batonY, chestX, chestY) = (-4, -11, -8, -10); break;
            // Only phase 9 reaches the default, since phases 0 to 2, 10 and 11 have already
            // returned.
            default: (batonX, batonY, chestX, chestY) = (-3, -5, -4, -5); break;
        }
        hail = [];
        centers = [];
        // Cells in row 25 or below that lie left of column 31 are dropped.
        foreach (var eye in eyes.Where(e => e.Key.Y < 25 || e.Key.X >= 31))
        {
            var (cx, cy) = eye.Key;
            int dx = 0, dy = 0;
            if (cx <= 23)
            {
                // Columns up to 23 blend from the baton offset to the chest offset over rows 22 to
                // 24. In phase 3, row 23 gives travel 2, so dx = -4 + (-3)*2/3 = -6 and dy = -8.
                int travel = Math.Clamp(cy - 21, 0, 3);
                dx = batonX + (chestX - batonX) * travel / 3;
                dy = batonY + (chestY - batonY) * travel / 3;
            }
            else if (cx <= 30)
            {
                // Columns 24 to 30 taper the chest offset toward zero at column 31; in phase 3,
                // column 30 gets dx = -7*1/7 = -1.
                dx = chestX * (31 - cx) / 7;
                dy = chestY * (31 - cx) / 7;
            }
            // This replaces dx for the top-right block, where it is otherwise 0, with a one-column
            // step that depends on the phase.
            if (cx >= 38 && cy <= 15) dx = phase switch { 5 => cy > 12 ? 1 : 0, 6 => 1, 7 => cy <= 12 ? 1 : 0, 9 => cy <= 12 ? -1 : 0, _ => 0 };
            var center = (cx + 4 + dx, cy - 32 + dy);
            hail[center] = eye.Value;
            centers[eye.Key] = center;
        }
        SealCoat(eyes, centers, hail);
        var cells = new Dictionary<(int X, int Y), uint>();
        // Later writes win, so this order sets the layering: the far shape first, the near chest
        // under the head, and in phase 9 the near hydrant over the head.
        if (phase is 3 or 9) Hydrant(far: true); else Chest(far: true);
        if (phase != 9) Chest(far: false);
        Overlay(hail);
        if (phase == 9) Hydrant(far: false);
        return Pack(cells);

        void bar(int x, int y, int width, uint ink)
        {
            for (var i = 0; i < width; i++) cells[(x + i, y)] = ink;
        }

        void Chest(bool far)
        {
            var ink = far ? Far : Cream;
            var f = far ? -3 : 0;
            bar(12, -21 + f, 4, ink); bar(11, -22 + f, 4, ink);
            bar(10, -23 + f, 4, ink); bar(8, -24 + f, 5, ink); bar(6, -25 + f, 5, ink); bar(4, -26 + f, 5, ink); bar(3, -27 + f, 4, ink);
            // The far chest moves its top rows one row in phase 7 and the near one in phase 5,
            // while phase 6 moves the near top rows two columns right.
            var lift = far ? phase == 7 : phase == 5;
            var topShift = !far && phase == 6 ? 2 : 0;
            var cornerY = -28 + f + (lift ? 1 : 0);
            bar(topShift + 1, cornerY, 3, ink); bar(topShift, cornerY + 1, 4, ink); bar(topShift, cornerY + 2, 3, far ? Far : Pad);
        }
        void Hydrant(bool far)
        {
            var ink = far ? Far : Cream;
            var foreshorten = far ? 22 : 18;
            // In phase 9 the near shape starts at column 18+4-4 = 18, row -13, and the far one
            // starts four columns further right.
            var x = foreshorten + 4 + chestX;
            var y = -8 + chestY;
            bar(x, y, 4, ink); bar(x, y + 1, 4, ink); bar(x - 1, y + 2, 4, ink); bar(x - 2, y + 3, 4, far ? Far : Pad);
        }
        void Overlay(Dictionary<(int X, int Y), uint> add)
        {
            foreach (var dropplet in add) cells[dropplet.Key] = dropplet.Value;
        }
    }

    /// <summary>整數十字橋：原本相鄰的兩格移開後，兩者之間空出的格子以前一格的顏色補上（不覆蓋既有格）。</summary>
    private static void SealCoat(Dictionary<(int X, int Y), uint> source, Dictionary<(int X, int Y), (int X, int Y)> positions, Dictionary<(int X, int Y), uint> result)
    {
        // For each cell with a right or lower neighbor in the original grid, walks from its new
        // position toward the neighbor's, stepping diagonally where needed, until they are within
        // one cell. Going from (0,0) to (3,1) fills (1,1) and (2,1). Fills take the cell's color
        // from source.
        foreach (var eye in positions)
        {
            var from = eye.Value;
            foreach (var step in new[] { (1, 0), (0, 1) })
            {
                if (!positions.TryGetValue((eye.Key.X + step.Item1, eye.Key.Y + step.Item2), out var to)) continue;
                var at = from;
                while (Math.Max(Math.Abs(at.Item1 - to.Item1), Math.Abs(at.Item2 - to.Item2)) > 1)
                {
                    at = (at.Item1 + Math.Sign(to.Item1 - at.Item1), at.Item2 + Math.Sign(to.Item2 - at.Item2));
                    result.TryAdd(at, source[eye.Key]);
                }
            }
        }
    }
}
