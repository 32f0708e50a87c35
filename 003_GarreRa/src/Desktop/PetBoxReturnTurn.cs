/*
 * Builds six sprite poses for a half-circle turn, once and lazily, on the first Cat call. The
 * first pose is the alert idle sprite raised 64 pixels, and the last is that sprite mirrored
 * across a 96-pixel width. The four in between are redrawn on a grid of 2×2 cells: Build
 * rasterizes the idle patches with Cells, then passes them to Quarter (frames 1 and 4) or Front
 * (frames 2 and 3). It mirrors frame 4 and emits one 2×2 patch per cell, sorted row by row.
 */
namespace GarreRa.Desktop;

/// <summary>寄出箱前繞 180 度的左視側面迴轉，六個姿態表達得到旨意後的短暫停頓。</summary>
internal static class PetBoxReturnTurn
{
    internal const int FrameCount = 6;
    /// <summary>
    /// Palette used by Quarter and Front. Front compares Eye and Pink against the rasterized idle
    /// colours, so the recolouring there only takes effect where the idle sprite uses these exact
    /// values.
    /// </summary>
    private const uint Cream = 0xF0E6D2, Pad = 0xD0BFA5, Orange = 0xD59A5B, Rust = 0xAF7647,
        Dark = 0x5D565C, Far = 0x81716E, Pink = 0xD59487, Eye = 0x342F35, Outline = 0x574D49;

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(() =>
        Enumerable.Range(0, FrameCount).Select(Build).ToArray());

    /// <summary>
    /// Out-of-range indices clamp: -1 yields frame 0, and 9 yields frame 5.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Frames.Value[Math.Clamp(frame, 0, FrameCount - 1)];

    /// <summary>
    /// Maps each patch onto every 2×2 cell it touches. A patch at X=4 with width 3 runs x from 2
    /// while x &lt; 3.5, so it fills cells 2 and 3. Later patches overwrite earlier ones, which
    /// keeps the sprite's drawing order.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> patches)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        foreach (var p in patches)
            for (var y = (int)p.Y / 2; y < (p.Y + p.Height) / 2f; y++)
                for (var x = (int)p.X / 2; x < (p.X + p.Width) / 2f; x++)
                    cells[(x, y)] = p.Color;
        return cells;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> Build(int frame)
    {
        var idle = PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true);
        if (frame == 0) return idle.Select(p => p with { Y = p.Y - 64 }).ToArray();
        // 96 - X - Width mirrors the patch within 96 pixels: a patch at X=10 with width 4 lands at
        // 82.
        if (frame == FrameCount - 1) return idle.Select(p => p with { X = 96 - p.X - p.Width, Y = p.Y - 64 }).ToArray();

        var original = Cells(idle);
        var transition = frame == 1 || frame == FrameCount - 2
            ? Quarter(original)
            : Front(original, frame == FrameCount - 3);
        // Mirrors the second quarter frame across 48 cell columns (96 pixels), so cell 20 becomes
        // 27. Frames 1 and 4 therefore face opposite ways.
        if (frame == FrameCount - 2)
            transition = transition.ToDictionary(p => (47 - p.Key.X, p.Key.Y), p => p.Value);

        // Applies the same -64 lift as frames 0 and 5, so all six frames share one origin.
        return transition.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2 - 64, 2, 2, p.Value)).ToArray();
    }

    /// <summary>
    /// The pose comes from overwrite order. Upper cells at X≥24 shift left: by 6 and down 1 from
    /// column 38 on, otherwise by 3. Next the Far and Pad rows are laid, then cells at X≤23, Y≤25
    /// move right 3 and down 1. The last Cream, Far and Pad rows are drawn on top of everything.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Quarter(Dictionary<(int X, int Y), uint> original)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        void Row(int x, int y, int width, uint ink) { for (var i = 0; i < width; i++) cells[(x + i, y)] = ink; }
        foreach (var p in original.Where(p => p.Key.Y < 26 && p.Key.X >= 24))
        {
            var far = p.Key.X >= 38;
            cells[(p.Key.X - (far ? 6 : 3), p.Key.Y + (far ? 1 : 0))] = p.Value;
        }
        Row(31, 25, 3, Far); Row(31, 26, 3, Far); Row(32, 27, 3, Far); Row(32, 28, 3, Far);
        Row(31, 29, 3, Far); Row(30, 30, 4, Far);
        Row(24, 24, 3, Far); Row(24, 25, 3, Far); Row(24, 26, 3, Far); Row(23, 27, 3, Far);
        Row(22, 28, 4, Far); Row(22, 29, 4, Pad);

        // 遮住的耳朵上半部不硬拆到地板以下；只留可辨認的外耳與翻折耳內側。
        foreach (var p in original.Where(p => p.Key.X <= 23 && p.Key.Y <= 25))
            cells[(p.Key.X + 3, p.Key.Y + 1)] = p.Value;
        Row(22, 25, 5, Cream);
        Row(22, 26, 4, Cream);
        Row(21, 27, 3, Cream);
        Row(21, 28, 3, Cream);
        Row(21, 29, 3, Cream);
        Row(20, 30, 4, Cream);
        Row(20, 31, 4, Pad);
        Row(28, 25, 5, Far);
        Row(28, 26, 5, Cream);
        Row(29, 27, 4, Cream);
        Row(30, 28, 3, Cream);
        Row(29, 29, 3, Cream);
        Row(28, 30, 4, Cream);
        Row(28, 31, 4, Pad);
        return cells;
    }

    /// <summary>
    /// Draws a new pose that reuses only the original cells at X≤23, Y≤23. When right is set, the
    /// Far rows shift one column left (x0 = -1) and the small Outline/Dark/Orange/Rust block moves
    /// from the right side to the left. It also changes the offsets of the copied cells and the
    /// eyes.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Front(Dictionary<(int X, int Y), uint> original, bool right)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        void Row(int x, int y, int width, uint ink) { for (var i = 0; i < width; i++) cells[(x + i, y)] = ink; }
        var x0 = right ? -1 : 0;

        if (right)
        {
            Row(16, 21, 2, Outline); Row(15, 22, 3, Dark); Row(15, 23, 3, Orange);
            Row(16, 24, 4, Orange); Row(17, 25, 4, Rust);
        }
        else
        {
            Row(30, 21, 2, Outline); Row(29, 22, 3, Dark); Row(28, 23, 4, Orange);
            Row(28, 24, 4, Rust);
        }
        Row(20 + x0, 20, 10, Outline); Row(19 + x0, 21, 12, Dark);
        Row(18 + x0, 22, 14, Far); Row(18 + x0, 23, 14, Far);
        Row(17 + x0, 24, 16, Far); Row(17 + x0, 25, 16, Far);
        Row(18 + x0, 26, 14, Far); Row(18 + x0, 27, 14, Far);
        Row(18 + x0, 28, 5, Cream); Row(28 + x0, 28, 4, Cream);
        Row(18 + x0, 29, 4, Cream); Row(28 + x0, 29, 4, Cream);
        Row(17 + x0, 30, 5, Pad); Row(28 + x0, 30, 5, Pad);
        Row(17 + x0, 31, 5, Pad); Row(28 + x0, 31, 5, Pad);
        // These Cream rows use fixed columns rather than x0, so they stay put when the body rows
        // shift.
        Row(20, 22, 10, Cream); Row(20, 23, 10, Cream); Row(20, 24, 9, Cream);
        Row(20, 25, 9, Cream); Row(20, 26, 9, Cream); Row(20, 27, 4, Cream);
        Row(26, 27, 3, Cream); Row(20, 28, 3, Cream); Row(20, 29, 3, Cream);
        Row(19, 30, 4, Cream); Row(19, 31, 4, Pad);

        // 半張臉觀看時外耳會入鏡；上半保留側緣弧線，不讓耳殼跟著原臉整塊旋轉。
        var exposedX = right ? 25 : 26;
        var root = right ? 0 : 1;
        Row(exposedX, 28, 3, Cream); Row(exposedX, 29 - root, 3, Cream);
        Row(exposedX - 1, 30 - root, 4, Cream); Row(exposedX - 1, 31 - root, 4, Pad);

        // Copied cells move by (8,1), or by (9,2) when right is set.
        var dx = right ? 9 : 8;
        var dy = right ? 2 : 1;
        foreach (var p in original.Where(p => p.Key.X <= 23 && p.Key.Y <= 23))
        {
            var ink = p.Value;
            // && binds tighter than ||, so Eye cells are replaced everywhere and Pink cells only
            // from row 18 down. Both are redrawn below at positions that follow dy.
            if (ink == Eye || ink == Pink && p.Key.Y >= 18) ink = Cream;
            cells[(p.Key.X + dx, p.Key.Y + dy)] = ink;
        }
        // The eyes sit 7 columns apart. With right set and dy=2, they land at (21,19–20) and
        // (28,19–20).
        var eyeX = right ? 1 : 0;
        Row(20 + eyeX, 17 + dy, 1, Eye); Row(20 + eyeX, 18 + dy, 1, Eye);
        Row(27 + eyeX, 17 + dy, 1, Eye); Row(27 + eyeX, 18 + dy, 1, Eye);
        Row(24 + eyeX, 20 + dy, 1, Pink);
        Row(23 + eyeX, 22 + dy, 3, Pad);
        return cells;
    }
}
