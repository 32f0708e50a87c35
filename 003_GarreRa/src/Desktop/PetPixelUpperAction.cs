/*
 * Renders eight cat poses on the PetPixelAction grid and maps 13 cels onto them. Build paints each
 * pose into a grid of one-letter ink codes, layering outline tables, rectangles and a shifted copy
 * of the shared source art, then run-length encodes each row into colour patches. Cat finds a
 * cached pose through PetPixelAction.Cels, and Feather passes per-cel offsets to
 * PetPixelAction.DrawFeather. All poses are built together on first access and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetPixelUpperAction
{
    internal static readonly string[] Names =
    {
        "趴伏停驻", "低头观察", "压低肩部", "垂下前爪", "向下探爪",
        "碰到羽毛", "拨向外侧", "停爪观察", "折爪收回", "羽毛回摆",
        "抬头", "眨眼", "回到趴伏"
    };

    /// <summary>
    /// The cel is clamped to 0–12, and the Pose it maps to in Cels must be in 0–7, since Build
    /// makes exactly eight frames.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int cel) =>
        Frames.Value[PetPixelAction.Cels[Math.Clamp(cel, 0, 12)].Pose];

    internal static IReadOnlyList<PetShellGeometry.Patch> Feather(int cel)
    {
        // Per-cel feather offsets, where only cels 6–11 are non-zero.
        var xs = new[] { 0, 0, 0, 0, 0, 0, -3, -5, -3, 2, 1, -1, 0 };
        var ledgeYs = new[] { 0, 0, 0, 0, 0, 0, 1, 3, 1, 0, 0, 0, 0 };
        var step = Math.Clamp(cel, 0, 12);
        return PetPixelAction.DrawFeather(xs[step], ledgeYs[step], 6);
    }

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames =
        new(Build);

    private static IReadOnlyList<PetShellGeometry.Patch>[] Build()
    {
        var art = PetPixelAction.Source();
        var palette = new Dictionary<string, uint>
        {
            ["w"] = 0xF0E6D2,
            ["s"] = 0xD0BFA5,
            ["o"] = 0xD59A5B,
            ["r"] = 0xAF7647,
            ["k"] = 0x5D565C,
            ["g"] = 0x81716E,
            ["p"] = 0xD59487,
            ["e"] = 0x342F35,
            ["b"] = 0x574D49
        };
        var frames = new IReadOnlyList<PetShellGeometry.Patch>[8];

        for (var pose = 0; pose < 8; pose++)
        {
            var pixels = Enumerable
                .Repeat(".", PetPixelAction.Columns * PetPixelAction.Rows)
                .ToArray();
            // Fills a rectangle of cells with one ink and skips cells off the grid, so shifted
            // drawing near an edge is clipped instead of failing.
            void R(int cx, int cy, int w, int h, string ink)
            {
                for (var y = cy; y < cy + h; y++)
                {
                    for (var x = cx; x < cx + w; x++)
                    {
                        if (x >= 0 && x < PetPixelAction.Columns && y >= 0 && y < PetPixelAction.Rows)
                        {
                            pixels[y * PetPixelAction.Columns + x] = ink;
                        }
                    }
                }
            }
            // Each tuple is (row, left column, right column).
            var ears = new[]
            {
                (14, 23, 32), (15, 21, 35), (16, 19, 37), (17, 18, 38),
                (18, 18, 38), (19, 18, 38), (20, 17, 38), (21, 17, 38),
                (22, 17, 38), (23, 17, 37), (24, 18, 36)
            };
            foreach (var (cy, left, right) in ears)
            {
                // Each row gets a b outline across left to right, then its inside repainted from
                // left+1, using s from row 22. For (14, 23, 32) that is b at 23–32 and w at 24–31.
                // Math.Max keeps one inner cell even for spans of two or fewer.
                R(left, cy, right - left + 1, 1, "b");
                R(left + 1, cy, Math.Max(1, right - left - 1), 1, cy >= 22 ? "s" : "w");
            }
            R(24, 15, 7, 4, "o");
            R(24, 19, 5, 2, "o");
            R(27, 20, 2, 1, "r");
            R(33, 17, 5, 5, "k");
            R(35, 18, 3, 2, "g");
            R(31, 21, 6, 2, "k");
            R(31, 23, 7, 1, "w");
            R(32, 24, 5, 1, "s");
            var paws = new[]
            {
                (14, 39, 41), (15, 39, 42), (16, 40, 43), (17, 40, 43),
                (18, 39, 43), (19, 38, 42), (20, 37, 41), (21, 37, 40)
            };
            foreach (var (cy, left, right) in paws)
            {
                R(left, cy, right - left + 1, 1, "b");
                R(left + 1, cy, Math.Max(1, right - left - 1), 1, cy < 17 ? "k" : "o");
            }

            // Art row shift by pose: 0 for poses 0 and 7, 1 for pose 1, 2 for poses 2–3, and 3 for
            // poses 4–6. Poses 2–6 also move the art one column left.
            var step = pose switch
            {
                0 or 7 => 0,
                1 => 1,
                2 or 3 => 2,
                _ => 3
            };
            // These w and s blocks are drawn before the art, so any art cell drawn over them wins.
            R(17, 18, 7, 5, "w");
            R(17, 22, 6, 2, "s");
            var paw = step is 2 or 3 ? -1 : 0;
            for (var y = 5; y <= 21; y++)
            {
                for (var x = 6; x <= 23; x++)
                {
                    var ink = art[y * PetPixelAction.Columns + x];
                    if (ink != ".")
                    {
                        R(x + paw, y + step, 1, 1, ink);
                    }
                }
            }
            // In every pose but 0, each e cell becomes w and new e marks are drawn. Pose 7 gets
            // two three-cell lines at row 15, and the others get two single cells that follow the
            // shifted art.
            if (pose != 0)
            {
                for (var i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i] == "e")
                    {
                        pixels[i] = "w";
                    }
                }
                if (pose == 7)
                {
                    R(9, 15, 3, 1, "e");
                    R(16, 15, 3, 1, "e");
                }
                else
                {
                    R(10 + paw, 16 + step, 1, 1, "e");
                    R(17 + paw, 16 + step, 1, 1, "e");
                }
            }
            // A second outline table, picked per pose and drawn after the art so it covers it.
            // Later poses reach further down and left: pose 2 ends at row 27, pose 4 at row 32
            // (columns 9–13), and pose 6 at row 34 (columns 3–8).
            ears = pose switch
            {
                0 or 1 or 7 => new[] { (22, 16, 21), (23, 15, 21), (24, 14, 20), (25, 14, 18) },
                2 => new[] { (23, 16, 21), (24, 15, 20), (25, 14, 19), (26, 14, 18), (27, 13, 17) },
                3 => new[] { (24, 16, 21), (25, 15, 20), (26, 14, 19), (27, 13, 18), (28, 12, 17), (29, 12, 16), (30, 12, 15) },
                4 => new[] { (24, 16, 21), (25, 15, 20), (26, 14, 19), (27, 13, 18), (28, 12, 17), (29, 11, 16), (30, 10, 15), (31, 10, 14), (32, 9, 13) },
                5 => new[] { (24, 16, 21), (25, 15, 20), (26, 14, 19), (27, 13, 18), (28, 12, 17), (29, 11, 16), (30, 10, 15), (31, 9, 14), (32, 8, 13), (33, 7, 12), (34, 7, 11) },
                _ => new[] { (24, 16, 21), (25, 15, 20), (26, 14, 19), (27, 13, 18), (28, 12, 17), (29, 11, 16), (30, 10, 15), (31, 8, 14), (32, 6, 12), (33, 4, 10), (34, 3, 8) }
            };
            foreach (var (cy, left, right) in ears)
            {
                R(left, cy, right - left + 1, 1, "b");
                R(left + 1, cy, Math.Max(1, right - left - 1), 1, "w");
            }
            var tip = ears[^1];
            // The last row's inside is repainted s; for poses 0, 1 and 7 that is row 25, columns
            // 15–17.
            R(tip.Item2 + 1, tip.Item1, Math.Max(1, tip.Item3 - tip.Item2 - 1), 1, "s");

            var patches = new List<PetShellGeometry.Patch>();
            for (var y = 0; y < PetPixelAction.Rows; y++)
            {
                // Each run of equal ink in a row becomes one patch with its width doubled. Runs of
                // . produce nothing, and a letter missing from the palette makes the lookup throw.
                for (var x = 0; x < PetPixelAction.Columns;)
                {
                    var ink = pixels[y * PetPixelAction.Columns + x];
                    var next = x + 1;
                    while (next < PetPixelAction.Columns && pixels[y * PetPixelAction.Columns + next] == ink)
                    {
                        next++;
                    }
                    if (ink != ".")
                    {
                        patches.Add(new PetShellGeometry.Patch(x * 2, y * 2, (next - x) * 2, 2, palette[ink], false));
                    }
                    x = next;
                }
            }
            frames[pose] = patches;
        }
        return frames;
    }
}
