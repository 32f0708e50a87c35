/*
 * Builds the 13 frames of a cat-and-bell animation as lists of 2×2 patches. Each cat frame starts
 * from a PetPixelUpperAction cel chosen through Poses. Frame 5 adds two strips, and frames 1, 2, 7
 * and 8 move the head region, while Bell redraws the bell on each call, leaning it by Swing. Cat
 * frames are built once on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetPixelBellAction
{
    internal static readonly string[] Names =
    {
        "停驻", "侧耳", "注意铃铛", "轻抬前爪", "试探", "轻碰", "收爪", "听一听", "观察余摆", "眨眼", "放松", "停驻", "停驻"
    };

    /// <summary>
    /// Names, Poses and Swing each hold one entry per frame 0–12, and Poses gives the upper-action
    /// cel each cat frame copies.
    /// </summary>
    private static readonly int[] Poses = { 0, 1, 1, 3, 4, 5, 3, 1, 1, 11, 0, 0, 0 };
    /// <summary>
    /// Bell offset in cells for each frame: the sign sets which way it leans, and a magnitude of 2
    /// also lifts the bell by one row.
    /// </summary>
    private static readonly int[] Swing = { 0, 0, 0, 0, 0, 0, -2, 2, -1, 1, -1, 0, 0 };

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Cats =
        new(() => Enumerable.Range(0, 13).Select(BuildCat).ToArray());

    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Cats.Value[Math.Clamp(frame, 0, 12)];

    private static IReadOnlyList<PetShellGeometry.Patch> BuildCat(int frame)
    {
        var upper = PetPixelUpperAction.Cat(Poses[frame]);
        // Frame 5 keeps its pose and appends a dark 10-unit strip with a lighter 6-unit strip over
        // it at patch row 70.
        if (frame == 5)
        {
            return upper.Concat(new[]
            {
                new PetShellGeometry.Patch(14, 70, 10, 2, 0x574D49, false),
                new PetShellGeometry.Patch(16, 70, 6, 2, 0xD0BFA5, false)
            }).ToArray();
        }
        // Every frame except 1, 2, 7 and 8 returns PetPixelUpperAction's list itself, unchanged.
        if (frame is not (1 or 2 or 7 or 8))
        {
            return upper;
        }

        // Splits every patch into 2×2 cells keyed by top-left corner, so a later patch overwrites
        // an earlier one at the same spot.
        var pixels = new Dictionary<(int X, int Y), uint>();
        foreach (var patch in upper)
        {
            for (var y = (int)patch.Y; y < patch.Y + patch.Height; y += 2)
            {
                for (var x = (int)patch.X; x < patch.X + patch.Width; x += 2)
                {
                    pixels[(x, y)] = patch.Color;
                }
            }
        }
        var head = pixels
            .Where(p => p.Key.X is >= 14 and <= 24 && p.Key.Y < 20)
            .ToArray();
        // All head cells are removed before any is put back; doing both in one pass could erase a
        // moved cell whose new key is still waiting to be removed.
        foreach (var pixel in head)
        {
            pixels.Remove(pixel.Key);
        }
        foreach (var pixel in head)
        {
            // Head cells (x 14–24, y below 20) move one cell left and one cell down, covering
            // whatever body cell was there.
            pixels[(pixel.Key.X - 2, pixel.Key.Y + 2)] = pixel.Value;
        }
        return pixels
            .OrderBy(p => p.Key.Y)
            .ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X, p.Key.Y, 2, 2, p.Value, false))
            .ToArray();
    }

    internal static IReadOnlyList<PetShellGeometry.Patch> Bell(int frame)
    {
        var swing = Swing[Math.Clamp(frame, 0, 12)];
        var phase = Math.Abs(swing) == 2 ? 1 : 0;
        var pixels = new List<PetShellGeometry.Patch>();
        void R(int x, int y, int w, int h, uint ink)
        {
            pixels.Add(new PetShellGeometry.Patch(x * 2, y * 2, w * 2, h * 2, ink, false));
        }

        R(4, 0, 13, 2, 0x514936u);
        for (var y = 1; y <= 6 - phase; y++)
        {
            // The rope runs straight from column 4 to cx. With swing 2 (phase 1), rows 1–5 land in
            // columns 4, 4, 5, 6, 6, because Math.Round takes 0.5 to 0 and 1.5 to 2.
            R(4 + (int)Math.Round(swing * (y - 1.0) / (5 - phase)), y, 1, 1, 0xC6B387u);
        }
        var cx = 4 + swing;
        var ty = 6 - phase;
        R(cx - 1, ty, 3, 2, 0xC6B387u);
        R(cx - 2, ty + 2, 5, 1, 0xC6B387u);
        for (var y = 0; y < 6; y++)
        {
            // Rows 0–2 stay centred and rows 3–5 shift one cell toward the swing, so the body
            // tilts.
            var drift = Math.Sign(swing) * (y / 3);
            R(cx - 3 + drift, ty + 3 + y, 7, 1, 0x7F9290u);
            R(cx - 2 + drift, ty + 3 + y, 1, 1, 0xB0B7A3u);
            R(cx + 3 + drift, ty + 3 + y, 1, 1, 0x514936u);
        }
        // The rim and the bottom piece shift one cell toward the swing, and all stay centred at
        // swing 0.
        var clapper = Math.Sign(swing);
        R(cx - 4 + clapper, ty + 9, 9, 2, 0xC6B387u);
        R(cx - 3 + clapper, ty + 10, 7, 1, 0x816E53u);
        R(cx + Math.Sign(swing), ty + 11, 2, 2, 0x514936u);
        return pixels;
    }
}
