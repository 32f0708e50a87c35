/*
 * Builds a 13-frame cat animation and moves a decoration sprite alongside it. BuildCat starts from
 * the first upper-action pose and keeps only its cells right of column 23 or below row 21. It then
 * redraws the art region from PetPixelAction.Source, shifted per frame by the rise and drift
 * tables, and adds small marks. Mouse returns the sprite as it is outside frames 6–10 and nudges
 * parts of it inside them. Cat frames are built lazily, once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetPixelMouseAction
{
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Cats =
        new(() => Enumerable.Range(0, 13).Select(BuildCat).ToArray());

    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Cats.Value[Math.Clamp(frame, 0, 12)];

    internal static IReadOnlyList<PetShellGeometry.Patch> Mouse(int frame, int color)
    {
        var mouse = PetDecorationLayout.Sprite(PetDecorationLayout.Kind.Mouse, color);
        if (frame is < 6 or > 10)
        {
            return mouse;
        }
        // Per-step offsets for frames 6–10: cells left of x 30 and above y 10 move by localX,
        // cells at x 30 or more move by localY, and all other cells stay put. Each offset is
        // doubled into patch units.
        var localX = new[] { 1, -1, 1, 0, 0 };
        var localY = new[] { 0, 1, -1, 1, 0 };
        var step = frame - 6;
        var patches = new List<PetShellGeometry.Patch>();
        foreach (var patch in mouse)
        {
            for (var y = (int)patch.Y; y < patch.Y + patch.Height; y += 2)
            {
                for (var x = (int)patch.X; x < patch.X + patch.Width; x += 2)
                {
                    var dx = x < 30 && y < 10 ? localX[step] * 2 : 0;
                    var dy = x >= 30 ? localY[step] * 2 : 0;
                    patches.Add(new PetShellGeometry.Patch(x + dx, y + dy, 2, 2, patch.Color, false));
                }
            }
        }
        return patches;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> BuildCat(int frame)
    {
        var upright = PetPixelUpperAction.Cat(0);
        if (frame is 0 or 12)
        {
            return upright;
        }

        // Per-frame cell offsets: rise is added to the row, moving the art down by up to 4 in
        // frames 5 and 6, and drift is added to the column.
        var rise = new[] { 0, 0, 1, 2, 3, 4, 4, 3, 2, 1, 0, 0, 0 };
        var drift = new[] { 0, 0, 0, -1, -1, -1, -1, -1, 0, 0, 0, 0, 0 };
        var art = PetPixelAction.Source();
        var pixels = new Dictionary<(int X, int Y), uint>();

        void Store(int cx, int cy, uint ink) => pixels[(cx, cy)] = ink;
        foreach (var patch in upright)
        {
            // Works in cell coordinates (patch units halved). The art region redrawn below is
            // dropped here, so no upright cells are left under the shifted art.
            for (var cy = (int)patch.Y / 2; cy < (patch.Y + patch.Height) / 2; cy++)
            {
                for (var cx = (int)patch.X / 2; cx < (patch.X + patch.Width) / 2; cx++)
                {
                    if (cx > 23 || cy > 21)
                    {
                        Store(cx, cy, patch.Color);
                    }
                }
            }
        }
        // A solid block is written before the art so that art cells overwrite it where they
        // overlap.
        for (var cy = 17; cy <= 22; cy++)
        {
            for (var cx = 18; cx <= 23; cx++)
            {
                Store(cx, cy, 0xF0E6D2);
            }
        }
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
        for (var y = 5; y <= 21; y++)
        {
            for (var x = 6; x <= 23; x++)
            {
                var ink = art[y * PetPixelAction.Columns + x];
                if (ink == ".")
                {
                    continue;
                }
                var cy = y + rise[frame];
                // Art cells pushed to row 24 or lower are dropped unless they lie left of column
                // 14.
                if (cy < 24 || x < 14)
                {
                    // Ink e always, and ink p from row 16 during frames 3–8, are painted in the w
                    // colour. The palette lookup throws for any other letter not in the table.
                    Store(x + drift[frame], cy, ink == "e" || (ink == "p" && y >= 16 && frame is >= 3 and <= 8) ? 0xF0E6D2u : palette[ink]);
                }
            }
        }
        // Two dark cells are redrawn at row 15 plus rise, following the art's offset.
        foreach (var cx in new[] { 10, 17 })
        {
            Store(cx + drift[frame], 15 + rise[frame], 0x342F35);
        }
        // Frame 11 adds two three-cell dark lines at row 15 with no offset, since rise and drift
        // are both zero there.
        if (frame == 11)
        {
            foreach (var cx in new[] { 9, 16 })
            {
                for (var i = 0; i < 3; i++)
                {
                    Store(cx + i, 15, 0x342F35);
                }
            }
        }
        // A w cell and a p cell are written last during frames 3–8, so they override the art at
        // those spots.
        if (frame is >= 3 and <= 8)
        {
            var cx = 6 + drift[frame];
            var cy = 18 + rise[frame];
            Store(cx + 1, cy, 0xF0E6D2);
            Store(cx, cy, 0xD59487);
        }
        // Cells are emitted row by row, then column by column, as 2×2 patches in doubled
        // coordinates.
        return pixels
            .OrderBy(p => p.Key.Y)
            .ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value, false))
            .ToArray();
    }
}
