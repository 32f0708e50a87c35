/*
 * Builds, caches and places the pixel frames of a cat sprite for a two-way plane transfer
 * animation. Descent and Ascent are timed sequences of poses. Each pose's frame is built once, in
 * a lazily filled array indexed by the pose's numeric value. Stand, Recover and Coil reuse idle
 * frames. The other poses take the cat's body above its legs, shift it, and draw four posed legs
 * on a grid of 2-unit cells. World then mirrors and offsets a frame into screen coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetPlaneTransferSprites
{
    internal enum Pose
    {
        Stand,
        Look,
        Coil,
        Push,
        Tuck,
        Reach,
        ForeContact,
        Cushion,
        FourPaws,
        Recover
    }

    internal static readonly (Pose Pose, int DurationMs)[] Descent =
    [
        (Pose.Stand, 160),
        (Pose.Look, 240),
        (Pose.Coil, 180),
        (Pose.Push, 90),
        (Pose.Tuck, 80),
        (Pose.Tuck, 80),
        (Pose.Reach, 80),
        (Pose.Reach, 80),
        (Pose.ForeContact, 100),
        (Pose.Cushion, 140),
        (Pose.FourPaws, 180),
        (Pose.Recover, 220)
    ];

    internal static readonly (Pose Pose, int DurationMs)[] Ascent =
    [
        (Pose.Stand, 160),
        (Pose.Look, 300),
        (Pose.Coil, 240),
        (Pose.Push, 100),
        (Pose.Reach, 80),
        (Pose.Tuck, 80),
        (Pose.Tuck, 80),
        (Pose.Reach, 80),
        (Pose.ForeContact, 90),
        (Pose.FourPaws, 160),
        (Pose.Cushion, 100),
        (Pose.Recover, 220)
    ];
    /// <summary>
    /// Enum.GetValues returns the poses in value order (0 to 9), so a frame's position matches the
    /// (int)pose cast in Local.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames =
        new(() => Enum.GetValues<Pose>().Select(Build).ToArray());

    internal static IReadOnlyList<PetShellGeometry.Patch> Local(Pose pose) => Frames.Value[(int)pose];

    /// <summary>
    /// When facing right, each patch is mirrored inside a 96-unit-wide box. A patch at X=10 with
    /// Width=2 lands at x+84. Y is lifted so the frame's 64-unit height ends at floor.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> World(Pose pose, float x, float floor, bool right) =>
        Local(pose).Select(p => p with
        {
            X = x + (right ? 96 - p.X - p.Width : p.X),
            Y = floor - 64 + p.Y
        }).ToArray();

    /// <summary>
    /// Rasterizes patches into cells of 2 units. A later patch overwrites any cell an earlier patch
    /// covered. For example, Y=4 with Height=6 fills cell rows 2, 3 and 4.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> source)
    {
        var result = new Dictionary<(int X, int Y), uint>();
        foreach (var patch in source)
        {
            for (var y = (int)patch.Y / 2; y < (patch.Y + patch.Height) / 2; y++)
            {
                for (var x = (int)patch.X / 2; x < (patch.X + patch.Width) / 2; x++)
                {
                    result[(x, y)] = patch.Color;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Emits one 2x2 patch per cell, ordered by row and then by column, so the frame order does not
    /// depend on dictionary order.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> Pack(Dictionary<(int X, int Y), uint> cells) =>
        cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value))
            .ToArray();

    private static IReadOnlyList<PetShellGeometry.Patch> Build(Pose pose)
    {
        if (pose is Pose.Stand or Pose.Recover)
        {
            return PetIdleSprites.Local(PetIdleLife.Mood.Rising, 2);
        }

        if (pose == Pose.Coil)
        {
            return PetIdleSprites.Local(PetIdleLife.Mood.Rising, 1);
        }

        // Keeps only cell rows above 24 of cat frame 0, which drops its legs so the posed legs
        // below can replace them.
        var cells = Cells(PetPixelAction.Cat(0)).Where(p => p.Key.Y < 24)
            .ToDictionary(p => p.Key, p => p.Value);
        // Cushion sinks the body two cells, while Tuck and Reach raise it one.
        var drop = pose == Pose.Cushion ? 2 : pose is Pose.Tuck or Pose.Reach ? -1 : 0;
        // The cells are copied out before the dictionary is cleared, because shifted cells are
        // written back into the same dictionary.
        var halves = cells.ToArray();
        cells.Clear();
        foreach (var half in halves)
        {
            // Cells at column 38 or more and row 15 or less lean one cell forward in Push and
            // Reach, and one cell back in Cushion.
            var preReach = half.Key.X >= 38 && half.Key.Y <= 15;
            var lead = preReach && pose is Pose.Push or Pose.Reach ? 1 :
                preReach && pose == Pose.Cushion ? -1 : 0;
            cells[(half.Key.X + lead, half.Key.Y + drop)] = half.Value;
        }

        // Draws a leg from its shoulder at row 23+drop down to the paw the pose picks. The shaft
        // moves one cell toward the paw's side. For example, a front Push leg with root 18 gets
        // shaft rows 25 and 26 at x=17, a paw block at (17,26), and a 4-wide pad at (16,27).
        void Leg(int root, bool rear, bool distant)
        {
            var ink = distant ? 0x81716Eu : 0xF0E6D2u;
            var shoulder = 23 + drop;
            Block(root, shoulder, rear ? 4 : 3, ink);
            Block(root, shoulder + 1, 3, ink);
            var paw = pose switch
            {
                Pose.Push => rear ? (root + 1, 31) : (root - 1, 27),
                Pose.Tuck => (root + 1, 27),
                Pose.Reach => rear ? (root + 1, 27) : (root - 2, 30),
                Pose.ForeContact => rear ? (root + 1, 28) : (root - 1, 31),
                Pose.Cushion => rear ? (root + 1, 31) : (root - 2, 31),
                _ => (root, 31)
            };
            for (var y = shoulder + 2; y < paw.Item2; y++)
            {
                var shift = paw.Item1 < root ? -1 : paw.Item1 > root ? 1 : 0;
                Block(root + shift, y, 3, ink);
            }

            Block(paw.Item1, paw.Item2 - 1, 3, ink);
            Block(paw.Item1 - 1, paw.Item2, 4, distant ? 0x81716Eu : 0xD0BFA5u);
        }

        void Block(int x, int y, int width, uint ink)
        {
            for (var i = 0; i < width; i++) cells[(x + i, y)] = ink;
        }

        // The two distant, darker legs are drawn first, so the near legs overwrite them where they
        // overlap.
        Leg(22, false, true);
        Leg(35, true, true);
        Leg(18, false, false);
        Leg(32, true, false);
        if (pose == Pose.Look)
        {
            // Look moves the head block one cell left.
            var head = cells
                .Where(p => p.Key.X is >= 17 and <= 21 && p.Key.Y <= 5).ToArray();
            // All head pixels are removed before any are written back, so a moved pixel is not
            // erased by a later removal.
            foreach (var pixel in head) cells.Remove(pixel.Key);
            foreach (var pixel in head) cells[(pixel.Key.X - 1, pixel.Key.Y)] = pixel.Value;
        }

        return Pack(cells);
    }
}
