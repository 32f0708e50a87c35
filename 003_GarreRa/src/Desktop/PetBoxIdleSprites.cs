/*
 * Builds ten animation frames from the corner of another idle sprite's head. Its patches are
 * rasterized onto a half-resolution cell grid and edited for each phase. They are then turned back
 * into 2×2 patches, mirrored in X and raised by a per-phase elevation. Frames are built once, on
 * first use, and Lip adds paw patches for phases 5 to 7.
 */
using System.Linq;

namespace GarreRa.Desktop;

/// <summary>貓人 idle 動畫：紙箱裡伸出分鏡兩幀的圓圓白臉。</summary>
internal static class PetBoxIdleSprites
{
    internal const int FrameCount = 10;
    private const uint Cream = 0xF0E6D2u, Pad = 0xD0BFA5u, Orange = 0xD59A5Bu, Dark = 0x5D565Cu, Pink = 0xD59487u, Eye = 0x342F35u, Outline = 0x574D49u;
    /// <summary>
    /// Vertical offset in pixels for each phase. Phases 5 to 7 sit highest at -76, the same phases
    /// for which Lip returns RestingPaws.
    /// </summary>
    private static readonly int[] Elevations = { -56, -56, -56, -64, -70, -76, -76, -76, -64, -52 };
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(() => Enumerable.Range(0, FrameCount).Select(Build).ToArray());
    private static readonly IReadOnlyList<PetShellGeometry.Patch> RestingPaws = new[]
    {
        new PetShellGeometry.Patch(40, -40, 6, 2, Cream),
        new PetShellGeometry.Patch(38, -38, 8, 2, Pad),
        new PetShellGeometry.Patch(66, -40, 6, 2, Cream),
        new PetShellGeometry.Patch(66, -38, 8, 2, Pad),
    };

    /// <summary>
    /// Out-of-range phases clamp to the ends, so -3 gives frame 0 and 15 gives frame 9.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int phase) => Frames.Value[Math.Clamp(phase, 0, FrameCount - 1)];

    internal static IReadOnlyList<PetShellGeometry.Patch> Lip(int phase) => phase is >= 5 and <= 7 ? RestingPaws : Array.Empty<PetShellGeometry.Patch>();

    private static Dictionary<(int X, int Y), uint> Head()
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        foreach (var patch in PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 1))
        {
            // A patch at Y 4 with height 6 fills rows 2 to 4, and later patches overwrite earlier
            // ones on the same cell.
            for (var y = (int)patch.Y / 2; y < (patch.Y + patch.Height) / 2; y++)
            {
                for (var x = (int)patch.X / 2; x < (patch.X + patch.Width) / 2; x++)
                {
                    if (x <= 23 && y <= 21) cells[(x, y)] = patch.Color;
                }
            }
        }
        return cells;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> Build(int phase)
    {
        var cells = Head();
        if (phase is 1)
        {
            // ToArray lets these keys be removed without changing the dictionary while it is being
            // enumerated.
            foreach (var key in cells.Keys.Where(p => p.X is >= 17 and <= 22 && p.Y is >= 7 and <= 10).ToArray()) cells.Remove(key);
            fal(20, 8, "bk"); fal(19, 9, "bkpb"); fal(18, 10, "bkkpb");
        }
        else if (phase is 2)
        {
            foreach (var key in cells.Keys.Where(p => p.X is >= 8 and <= 14 && p.Y is >= 7 and <= 10).ToArray()) cells.Remove(key);
            fal(9, 7, "b"); fal(8, 8, "bob"); fal(8, 9, "bpoob"); fal(9, 10, "bpoobb");
        }
        else if (phase is 5 or 6)
        {
            var eyes = cells.Where(p => p.Value == Eye).ToArray();
            foreach (var eye in eyes) cells[eye.Key] = Cream;
            // Each side, split at column 14, is redrawn from its largest X and largest Y, which
            // are taken separately. Phase 5 draws a Pad pair up-left of that corner plus one eye
            // cell, and phase 6 draws a three-cell eye row.
            foreach (var group in eyes.GroupBy(p => p.Key.X < 14))
            {
                var x = group.Max(p => p.Key.X);
                var y = group.Max(p => p.Key.Y);
                if (phase == 5)
                {
                    fal(x - 1, y - 1, "ss");
                    fal(x, y, "e");
                }
                else fal(x - 1, y, "eee");
            }
        }
        return cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(fam).ToArray();

        void fal(int x, int y, string ink)
        {
            // Any letter not listed, such as 'b', paints Outline.
            for (var i = 0; i < ink.Length; i++) cells[(x + i, y)] = ink[i] switch { 'w' => Cream, 's' => Pad, 'o' => Orange, 'k' => Dark, 'p' => Pink, 'e' => Eye, _ => Outline };
        }

        // X is mirrored around 80, so cell 0 lands at 80 and cell 23 at 34; cell (10,5) in phase 0
        // becomes a patch at (60, -46).
        PetShellGeometry.Patch fam(KeyValuePair<(int X, int Y), uint> p) => new(80 - p.Key.X * 2, p.Key.Y * 2 + Elevations[phase], 2, 2, p.Value);
    }
}
