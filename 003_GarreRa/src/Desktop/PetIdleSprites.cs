using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

/// <summary>The desktop presence's idle sprites: the rest poses, a sleeping frame with sparse drifting 'zZ',
/// ear flicks, a one-shot play-bow stretch, and the cat action sprite walking.</summary>
internal static partial class PetIdleSprites
{
    private const uint Ink = 0x342F35;
    private const uint Fur = 0xF0E6D2;
    private const uint Brown = 0x574D49;
    private const uint Shade = 0x81716E;
    private const uint Pad = 0xD0BFA5;
    private const uint Pink = 0xD59487;
    private const uint Amber = 0xD59A5B;
    private const uint Slate = 0x5D565C;

    /// <summary>The current local sprite placed in the world: mirrored when facing right, set on the
    /// floor, with the sleep marks on top.</summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> World(PetIdleLife life)
    {
        IReadOnlyList<PetShellGeometry.Patch> body = Local(life.State, life.Cel, life.Micro, life.StandingAlert);
        var parts = body.Select(p =>
        {
            var part = p;
            // Mirroring assumes a 96-pixel-wide local box. A patch at X 10 with width 4 lands at
            // 96 - 10 - 4 = 82, so its right edge becomes its left.
            part.X = life.X + (life.Right ? 96f - p.X - p.Width : p.X);
            // Local sprites are drawn in a 64-pixel-tall box whose bottom sits on the floor, so
            // local Y 64 is the floor line.
            part.Y = life.Space.Floor - 64f + p.Y;
            return part;
        });
        // Sleep marks are placed in world space by SleepMarks itself, so they are appended after
        // the body transform and not transformed a second time.
        return parts.Concat(SleepMarks(life)).ToArray();
    }

    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> source)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        foreach (var p in source)
        {
            // Patches are snapped to a 2-pixel grid: a patch at Y 12 with height 6 covers cells 6,
            // 7 and 8. Later patches overwrite earlier ones in the same cell, so source order
            // decides what shows on top.
            for (int y = (int)p.Y / 2; y < (p.Y + p.Height) / 2f; y++)
            {
                for (int x = (int)p.X / 2; x < (p.X + p.Width) / 2f; x++)
                {
                    cells[(x, y)] = p.Color;
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Each cell becomes one 2x2 patch, sorted by row and then column, so the output order is fixed
    /// even though dictionary order is not.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> Pack(Dictionary<(int X, int Y), uint> cells) =>
        cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value, false))
            .ToArray();

    private static IReadOnlyList<PetShellGeometry.Patch> AtFloor(IEnumerable<PetShellGeometry.Patch> source, int offset) =>
        source.Select(p =>
        {
            var part = p;
            part.Y = p.Y + offset;
            return part;
        }).ToArray();

    // The rest rungs: 0 is the plain upper-action cat; the others recolor its dark ink to fur and draw
    // the eyes half shut (1) or closed (2-4), with the nose moved (3) or the paws tucked (4).
    private static IReadOnlyList<PetShellGeometry.Patch> Rest(int mode)
    {
        if (mode == 0)
        {
            // Rung 0 skips the cell pass and is only shifted, so it keeps the source patch sizes.
            // The other rungs are rebuilt as 2x2 cells.
            return AtFloor(PetPixelUpperAction.Cat(0), 12);
        }

        var cells = Cells(PetPixelUpperAction.Cat(0));
        // The loop walks a snapshot of the cells because it writes back into the same dictionary.
        foreach (var p in cells.ToArray())
        {
            // Every ink cell is repainted as fur before the new eyes are drawn, so the original
            // open eyes and outline disappear.
            if (p.Value == Ink)
            {
                cells[p.Key] = Fur;
            }
        }
        foreach (int x in new[] { 10, 17 })
        {
            if (mode == 1)
            {
                cells[(x, 15)] = Ink;
            }
            else
            {
                for (int i = -1; i <= 1; i++)
                {
                    cells[(x + i, 16)] = Ink;
                }
            }
        }
        if (mode == 3)
        {
            cells[(20, 5)] = Brown;
            cells.Remove((20, 4));
            cells[(20, 6)] = Shade;
        }
        if (mode == 4)
        {
            for (int y = 20; y <= 22; y++)
            {
                for (int x = 11; x <= 17; x++)
                {
                    cells[(x, y)] = y == 22 ? Pad : Fur;
                }
            }
        }

        return AtFloor(Pack(cells), 12);
    }

    // The crouch: the upper body lowered three rows over four tucked paws.
    private static IReadOnlyList<PetShellGeometry.Patch> Crouch()
    {
        var cat = Cells(PetPixelAction.Cat(0));
        var cells = new Dictionary<(int X, int Y), uint>();
        foreach (var p in cat)
        {
            if (p.Key.Y < 24)
            {
                cells[(p.Key.X, p.Key.Y + 3)] = p.Value;
            }
        }
        foreach (int x in new[] { 18, 23, 32, 36 })
        {
            for (int y = 27; y <= 30; y++)
            {
                for (int dx = 0; dx < 3; dx++)
                {
                    cells[(x + dx, y)] = y == 30 ? Pad : Fur;
                }
            }
        }

        // An offset of 2 rather than the rest poses' 12 keeps the crouch on the same floor plane
        // as the walk frames.
        return AtFloor(Pack(cells), 2); // the walk's plane
    }

    /// <summary>
    /// The frames are built once, on first use. Everything returned is shared between callers, so
    /// callers must not alter these lists.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> WalkFrames =
        new(() => Enumerable.Range(0, 8).Select(Walk).ToArray());

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> RestFrames =
        new(() => Enumerable.Range(0, 5).Select(Rest).ToArray());
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>> Crouched =
        new(Crouch);
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>> Standing =
        new(() => Walk(-1));

    // An ear redrawn: the front ear (micro below 5) or the back ear, flicked a column outward on
    // micro 3 and 6 unless drowsy.
    private static IReadOnlyList<PetShellGeometry.Patch> EarOn(IReadOnlyList<PetShellGeometry.Patch> source, int micro, bool drowsy)
    {
        var cells = Cells(source);
        // Micro 0 to 4 selects the front ear and 5 and above the back ear. The flick happens only
        // on micro 3 (front) and 6 (back).
        bool back = micro >= 5;
        bool flick = !drowsy && micro is 3 or 6;
        int x0 = back ? 9 : 17;
        int x1 = back ? 13 : 21;
        // The old ear's cells in rows 11 to 14 are cleared before repainting, so a flicked ear
        // leaves no trace where it was.
        foreach (var key in cells.Keys.Where(p => p.X >= x0 && p.X <= x1 && p.Y is >= 11 and <= 14).ToArray())
        {
            cells.Remove(key);
        }

        void Paint(int x, int y, string ink)
        {
            for (int i = 0; i < ink.Length; i++)
            {
                cells[(x + i, y)] = ink[i] switch
                {
                    'b' => Brown,
                    'p' => Pink,
                    'o' => Amber,
                    _ => Slate,
                };
            }
        }

        if (back)
        {
            Paint(flick ? 8 : 9, 12, "bob");
            Paint(9, 13, "bpoob");
            Paint(9, 14, "bpoob");
        }
        else
        {
            Paint(flick ? 20 : 19, 12, "bkb");
            Paint(18, 13, "bkpkb");
            Paint(17, 14, "bbkpkb");
        }
        return Pack(cells);
    }

    // The sleeping frame: the last rest rung, its ear laid down on any micro motion; micro 9 and 10
    // also recolor the dark ink to fur and mark the eyes lower.
    private static IReadOnlyList<PetShellGeometry.Patch> Sleeping(int micro)
    {
        var frame = RestFrames.Value[4];
        // Micro 0 returns the cached rest frame itself. All other micro values build a fresh copy.
        if (micro == 0)
        {
            return frame;
        }
        // The ear is passed micro 2 with drowsy set, so it is always the front ear and never
        // flicks.
        var cells = Cells(EarOn(frame, 2, true));
        if (micro is 9 or 10)
        {
            foreach (var key in cells.Where(p => p.Value == Ink).Select(p => p.Key).ToArray())
            {
                cells[key] = Fur;
            }
            foreach (int x in new[] { 10, 17 })
            {
                cells[(x, 21)] = Ink;
            }
        }
        return Pack(cells);
    }

    // The play bow: the front of the body dipped toward the floor (deeper when full), the rear held up
    // on its legs, the front paws stretched forward.
    private static IReadOnlyList<PetShellGeometry.Patch> Bow(bool full)
    {
        var result = new Dictionary<(int X, int Y), uint>();

        void Row(int x, int y, int width, uint ink)
        {
            for (int i = 0; i < width; i++)
            {
                result[(x + i, y)] = ink;
            }
        }

        foreach (var p in Cells(PetPixelAction.Cat(0)).Where(p => p.Key.Y < 24))
        {
            // The drop varies by column. Columns up to 23 sink the most, 24 to 29 taper (full: 4,
            // 3, 2, 1, 0, -1), and 30 to 37 lift by one only in the full bow.
            int drop = p.Key.X <= 23
                ? (full ? 5 : 3)
                : p.Key.X <= 29
                    ? (full ? 4 - (p.Key.X - 24) : 2 - (p.Key.X - 24) / 2)
                    : p.Key.X <= 37 ? (full ? -1 : 0) : 0;
            // Cells from different source rows can land on the same target cell. The later cell in
            // Cells order wins.
            result[(p.Key.X, p.Key.Y + drop)] = p.Value;
        }
        for (int y = 25; y <= 29; y++)
        {
            Row(35, y, 3, Shade);
        }
        Row(34, 30, 4, Shade);
        for (int y = 23; y <= 29; y++)
        {
            Row(y < 26 ? 32 : y < 28 ? 33 : 32, y, 3, Fur);
        }
        Row(31, 30, 4, Pad);
        Row(20, 27, 3, Shade);
        Row(19, 28, 3, Shade);
        Row(18, 29, 3, Shade);
        Row(17, 30, 4, Shade);
        Row(17, 27, 4, Fur);
        Row(full ? 15 : 16, 28, 4, Fur);
        Row(full ? 13 : 15, 29, 4, Fur);
        Row(full ? 11 : 14, 30, 5, Pad);
        return AtFloor(Pack(result), 2);
    }

    // The stretch: rest, crouch, bow and back; any micro motion shifts the top two rows of the
    // columns 17-22 one column forward.
    private static IReadOnlyList<PetShellGeometry.Patch> Stretch(int cel, int micro)
    {
        // The cel is clamped to 0 to 7, so cels outside the eight stretch frames hold the first or
        // last frame.
        var frame = StretchFrames.Value[Math.Clamp(cel, 0, 7)];
        if (micro == 0)
        {
            return frame;
        }
        var cells = Cells(frame);
        var claw = cells.Where(p => p.Key.X is >= 17 and <= 22).ToArray();
        // Min throws on an empty sequence. Every stretch frame must therefore have a cell in
        // columns 17 to 22.
        int clawTop = claw.Min(p => p.Key.Y);
        var stale = claw.Where(p => p.Key.Y <= clawTop + 1).ToArray();
        // All stale cells are removed before any is re-added. Otherwise a shifted cell could be
        // removed by its neighbour's removal.
        foreach (var p in stale)
        {
            cells.Remove(p.Key);
        }
        foreach (var p in stale)
        {
            cells[(p.Key.X + 1, p.Key.Y)] = p.Value;
        }
        return Pack(cells);
    }

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> StretchFrames =
        new(() => new IReadOnlyList<PetShellGeometry.Patch>[]
        {
            RestFrames.Value[0],
            Crouched.Value,
            Bow(full: false),
            Bow(full: true),
            Bow(full: true),
            Bow(full: false),
            Crouched.Value,
            RestFrames.Value[0],
        });

    // Drifting 'zZ' marks over a sleeping pet: up to three at a time, each rising over eight cels.
    internal static IReadOnlyList<PetShellGeometry.Patch> SleepMarks(PetIdleLife life)
    {
        var marks = new List<PetShellGeometry.Patch>();
        if (life.State != PetIdleLife.Mood.Asleep || life.Reduced)
        {
            return Array.Empty<PetShellGeometry.Patch>();
        }
        for (int i = 0; i < 3; i++)
        {
            // The three marks start two cels apart. At cel 5 they are at cels 5, 3 and 1, and any
            // mark outside 0 to 7 is skipped.
            int cel = life.Cel - i * 2;
            if (cel is < 0 or >= 8)
            {
                continue;
            }
            // Each mark climbs one step every two cels. At cel 6 the rise is 3, which gives x 72
            // and top 2, and it dims to shade for its last two cels.
            int rise = cel / 2;
            int x = 48 + rise * 8;
            int top = 14 - rise * 4;
            // Mirroring uses the mark's 8-pixel width, matching how World mirrors the body.
            float baseX = life.X + (life.Right ? 96 - x - 8 : x);
            uint color = cel >= 6 ? Shade : Pad;
            // These offsets draw a 4x4 'Z': a top bar, a diagonal and a bottom bar.
            foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (2, 0), (3, 0), (2, 1), (1, 2), (0, 3), (1, 3), (2, 3), (3, 3) })
            {
                marks.Add(new PetShellGeometry.Patch(baseX + dx * 2, life.Space.Floor - 64f + top + dy * 2, 2, 2, color, false));
            }
        }
        return marks;
    }

    // The walk cycle (cel -1 is the standing pose): the far legs in shade behind the body, the body
    // rows dropped a row except where a leg is pushing them up, the head bobbing, the near legs in front.
    private static IReadOnlyList<PetShellGeometry.Patch> Walk(int cel)
    {
        var bodyRows = Cells(PetPixelAction.Cat(0)).Where(p => p.Key.Y < 24).ToArray();
        var cells = new Dictionary<(int X, int Y), uint>();

        void Row(int x, int y, int width, uint color)
        {
            for (int i = 0; i < width; i++)
            {
                cells[(x + i, y)] = color;
            }
        }

        int[] stride = { -2, -1, 0, 1, 2, 1, 0, -1 }; // x delta of the paw along the stride
        int[] lift = { 0, 0, 0, 0, 0, 1, 2, 1 };
        int[] frontWrist = { -1, -1, 0, 0, 1, 1, 0, -1 };
        int[] rearHock = { 0, 0, 1, 1, 2, 2, 1, 0 };
        void Leg(int root, int phase, bool far, bool rear)
        {
            // The phase offsets each leg around the eight-step cycle, and & 7 wraps it. The
            // standing pose (cel < 0) uses step 2, where the stride is 0 and nothing is lifted.
            int u = cel < 0 ? 2 : (cel + phase) & 7;
            int dx = cel < 0 ? 0 : stride[u];
            int lifted = cel < 0 ? 0 : lift[u];
            uint color = far ? Shade : Fur;
            Row(root, 24, far ? 3 : rear ? 5 : 4, far ? color : rear ? Shade : color);
            Row(root, 25, far ? 3 : 4, color);
            int wrist = cel < 0 ? (rear ? 1 : 0) : rear ? rearHock[u] : frontWrist[u];
            Row(root + (rear ? Math.Min(1, wrist) : 0), 26, 3, color);
            Row(root + wrist, 27, 3, color);
            int ankle = root + dx;
            if (lifted == 0)
            {
                Row(root + (rear ? wrist : Math.Sign(dx)), 28, 3, color);
                Row(ankle, 29, 3, color);
                Row(ankle - 1, 30, 4, far ? Shade : Pad);
            }
            else
            {
                Row(ankle, 28 - lifted, 3, color);
                Row(ankle - 1, 29 - lifted, 4, color);
                Row(ankle, 30 - lifted, 3, far ? Shade : Pad);
            }
        }

        int[] headStep = { 0, 0, 1, 1, 0, 0, 0, 0 };
        int[] earStep = { 0, 0, 0, 1, 1, 0, -1, 0 };
        // Draw order sets the layering: far legs first, then the body, then the near legs, so the
        // near legs cover the body and the body covers the far legs.
        Leg(22, 2, far: true, rear: false);
        Leg(35, 6, far: true, rear: true);
        foreach (var p in bodyRows)
        {
            // Body columns over a leg stay up one row while that leg pushes. Front columns do this
            // on cels 1 and 2, rear columns on cels 5 and 6.
            bool pushed = cel >= 0
                && ((p.Key.X is >= 23 and <= 27 && cel is 1 or 2)
                    || (p.Key.X is >= 30 and <= 37 && cel is 5 or 6));
            // Only head columns (X 38 and above, rows up to 15) bob. Rows up to 11 follow the ear
            // step.
            int step = cel >= 0 && p.Key.X >= 38 && p.Key.Y <= 15
                ? (p.Key.Y <= 11 ? earStep[cel] : headStep[cel])
                : 0;
            cells[(p.Key.X + step, p.Key.Y + (!pushed ? 1 : 0))] = p.Value;
        }
        Leg(18, 0, far: false, rear: false);
        Leg(32, 4, far: false, rear: true);
        return AtFloor(Pack(cells), 2);
    }
}
