/*
 * Builds pixel sprites of a cat climbing a vertical rail on a grid of 2-unit cells, one frame per
 * pose. Build paints a cell dictionary in order (body, tail, then a head copied and mirrored from
 * PetPixelAction.Cat(0), then four legs), so later writes cover earlier ones. Frames lazily caches
 * the full-advance build of every pose, Local serves those or rebuilds partial-advance weight
 * frames, and World places a frame on screen and can mirror it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

/// <summary>Fixed-grid climbing poses built on a pixel cat body.</summary>
internal static class PetRailClimbSprites
{
    internal enum Pose { Grip, ForeSearch, ForeSet, WeightDown, HindSet, LookDown, ForeUp, WeightUp, Look }
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(() =>
        Enum.GetValues<Pose>().Select(pose => Build(pose)).ToArray());
    /// <summary>
    /// Casting the pose to an index works because Frames is built from Enum.GetValues in
    /// declaration order, so the values run 0 to 8.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Local(Pose pose) => Frames.Value[(int)pose];
    /// <summary>
    /// Only WeightDown and WeightUp accept 1 to 3 cells, and those frames are rebuilt on every
    /// call. A value of 4 uses the cache, and anything else throws.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Local(Pose pose, int advanceCells) =>
        advanceCells == 4 ? Local(pose)
            : advanceCells is >= 1 and <= 3 && pose is Pose.WeightDown or Pose.WeightUp
                ? Build(pose, advanceCells)
                : throw new ArgumentOutOfRangeException(nameof(advanceCells));
    /// <summary>
    /// The frame is 96 wide, so mirroring maps X to 96 - X - Width. For example, X=92 with width 2
    /// becomes 2. Local Y 64 lands on floor.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> World(Pose pose, float x, float floor, bool right) =>
        Local(pose).Select(p => { p.X = x + (right ? 96 - p.X - p.Width : p.X); p.Y = floor - 64 + p.Y; return p; }).ToArray();
    private static IReadOnlyList<PetShellGeometry.Patch> Build(Pose pose) => Build(pose, 4);

    private static IReadOnlyList<PetShellGeometry.Patch> Build(Pose pose, int advanceCells)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        const uint outline = 0x574D49, fur = 0xF0E6D2, pad = 0xD0BFA5, darkPad = 0x81716E, eye = 0x342F35;
        // Row overwrites existing cells, so call order decides layering.
        void Row(int x, int y, int width, uint ink) { for (var i = 0; i < width; i++) cells[(x + i, y)] = ink; }
        void Paw(int rootY, int contactY, bool distant)
        {
            var toe = distant ? darkPad : fur;
            Row(39, rootY, 3, toe);
            // The second step sits one row toward contactY, or on the same row when the two are
            // equal.
            Row(41, rootY + (contactY > rootY ? 1 : contactY < rootY ? -1 : 0), 3, toe);
            for (var y = Math.Min(rootY, contactY) + 1; y < Math.Max(rootY, contactY); y++) Row(42, y, 3, toe);
            Row(43, contactY, 3, toe);
            Row(46, contactY, 2, distant ? darkPad : pad);
        }
        for (var y = 17; y <= 29; y++)
        {
            // Rows 17 to 19 and 27 to 29 span cells 27 to 40, and rows 20 to 26 widen to 25 to 42.
            var left = y < 20 ? 27 : y < 27 ? 25 : 27;
            var right = y < 20 ? 40 : y < 27 ? 42 : 40;
            Row(left, y, right - left + 1, outline); Row(left + 1, y, right - left - 1, fur);
            if (y <= 22) Row(left + 1, y, 5, y < 21 ? 0xD59A5Bu : 0xAF7647u);
            if (y >= 22) Row(left + 1, y, 5, y < 27 ? 0x5D565Cu : 0x81716Eu);
            if (y >= 26) Row(right - 5, y, 4, pad);
        }
        var headUp = pose is Pose.WeightDown or Pose.HindSet ? 1 : pose == Pose.WeightUp ? -1 : 0;
        Row(24, 23, 4, 0x5D565C); Row(23, 24, 3, 0x5D565C); Row(22, 25, 3, 0x81716E); Row(22, 26, 3, 0x81716E);
        Row(21, 27, 3, 0x5D565C); Row(21, 28, 3, 0x5D565C); Row(20 + headUp, 29, 4, 0xD59A5B); Row(20 + headUp, 30, 3, 0xAF7647);
        // Cat coordinates are halved into cells, and only cells with x ≤ 22 and y ≤ 21 are kept,
        // flipped by 46 - x and raised 4 rows. For example, X=4, Y=10 becomes cell (44,1).
        foreach (var cat in PetPixelAction.Cat(0)) for (var y = (int)cat.Y / 2; y < (cat.Y + cat.Height) / 2f; y++)
            for (var x = (int)cat.X / 2; x < (cat.X + cat.Width) / 2f; x++) if (x <= 22 && y <= 21) cells[(46 - x, y - 4)] = cat.Color;

        // With WeightDown, 4 cells gives row 20 and 1 cell gives row 23.
        var fy = pose switch { Pose.ForeSearch => 21, Pose.ForeSet => 24, Pose.WeightDown => 24 - advanceCells, Pose.HindSet => 20, Pose.ForeUp => 16, Pose.WeightUp => 16 + advanceCells, _ => 20 };
        var hy = pose switch { Pose.WeightDown => 15, Pose.WeightUp => advanceCells == 3 ? 18 : 19, _ => 17 };
        var fe = pose switch { Pose.WeightDown => 27, Pose.HindSet => 31, Pose.WeightUp => 31, _ => 29 };
        var he = pose switch { Pose.WeightDown => 25, Pose.WeightUp => 29, _ => 27 };
        // The distant legs are drawn first so the near legs cover them where they overlap.
        Paw(19, hy, true); Paw(28, he, true); Paw(20, fy, false); Paw(28, fe, false);
        if (pose == Pose.LookDown)
        {
            // The snapshot avoids changing the dictionary while enumerating it.
            var pupils = cells.Where(p => p.Value == eye).ToArray();
            foreach (var p in pupils) { cells[p.Key] = fur; cells[(p.Key.X, p.Key.Y + 1)] = p.Value; }
        }
        // Each cell becomes a 2×2 patch at doubled coordinates, sorted by row and then by column.
        return cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(p =>
            new PetShellGeometry.Patch(p.Key.X * 2f, p.Key.Y * 2f, 2, 2, p.Value, false)).ToArray();
    }
}
