/*
 * Ten poses and two timing tables of (frame, duration) pairs that index Cat. Build takes frame 0
 * directly from the yarn action's last frame. Every other frame is made by rasterizing an idle
 * sprite into 2×2 cells, editing them per frame and writing them back mirrored. Frames and
 * Envelope are lazy, and reading Envelope builds every frame.
 */
namespace GarreRa.Desktop;

/// <summary>球賽收尾的十格側坐自定義精靈；顏色與佔格都來自宿主，不使用端刻影像資產。</summary>
internal static class PetPostPlaySprites
{
    /// <summary>
    /// Tied to Names, so adding a name adds a frame that Build must handle.
    /// </summary>
    internal static int FrameCount => Names.Length;
    internal static readonly string[] Names =
    [
        "安静看球", "耳朵回应", "收腕", "抬爪", "舔爪", "擦过嘴边", "放下爪子", "犯困", "眨眼", "抬头关注"
    ];

    // 舔爪與貓砂收動作以舊習慣開始；旨意到來才被打斷，其後通向寄出箱表達。
    internal static readonly (int Frame, int Duration)[] NormalSequence =
    [
        (0, 480), (1, 180), (0, 220), (2, 180), // 沒有球時仍保留各自的節奏
        (3, 200), (4, 100), (3, 180), (4, 110), (3, 260), (5, 140), (3, 180), (6, 180),
        (0, 240), (8, 160), (0, 420), (7, 360), (8, 220), (0, 600)
    ];

    // 即時旨意可能在舔爪正中發生；先放下前掌，不能凍結在抬爪姿態。
    internal static (int Frame, int Duration)[] RecoverySequence(int current) =>
        current is >= 2 and <= 6
            ? [(current, 70), (6, 130), (0, 120), (9, 900), (0, 360)]
            : [(current, 70), (9, 900), (0, 360)];

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(() =>
        Enumerable.Range(0, FrameCount).Select(Build).ToArray());
    /// <summary>
    /// Left and top are the minimum X and Y over all patches of all frames. Width and height reach
    /// the furthest right and bottom edges.
    /// </summary>
    internal static readonly Lazy<PetDecorationLayout.Box> Envelope = new(() =>
    {
        var all = Enumerable.Range(0, FrameCount).SelectMany(Cat).ToArray();
        var x = all.Min(p => p.X); var y = all.Min(p => p.Y);
        return new PetDecorationLayout.Box(x, y, all.Max(p => p.X + p.Width) - x, all.Max(p => p.Y + p.Height) - y);
    });
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) => Frames.Value[Math.Clamp(frame, 0, FrameCount - 1)];

    private static IReadOnlyList<PetShellGeometry.Patch> Build(int frame)
    {
        // Returned as is: neither rasterized nor mirrored like the other frames.
        if (frame == 0) return PetPixelYarnAction.Cat(PetPixelYarnAction.FrameCount - 1);
        var mood = frame == 7 ? PetIdleLife.Mood.Drowsy : PetIdleLife.Mood.Alert;
        var closed = frame is 1 or 9;
        // The third argument is 3 for frames 1 and 9, 1 for frame 8, and 0 otherwise. Only frame 7
        // uses the drowsy mood.
        var idle = PetIdleSprites.Local(mood, 0, closed ? 3 : frame == 8 ? 1 : 0);
        var cells = new Dictionary<(int X, int Y), uint>();
        void Row(int u, int y, int width, uint ink) { for (var x = 0; x < width; x++) cells[(u + x, y)] = ink; }
        // Uses the same 2×2 rasterization as PetBoxReturnTurn.Cells, with later patches
        // overwriting earlier ones.
        foreach (var patch in idle)
            for (var y = (int)patch.Y / 2; y < (patch.Y + patch.Height) / 2f; y++)
                for (var x = (int)patch.X / 2; x < (patch.X + patch.Width) / 2f; x++)
                    cells[(x, y)] = patch.Color;
        if (frame == 9)
        {
            // 比目鏡球面本來在鼻子下半，收尾姿態把它抬到抬升的前掌上；閉眼框後方保持地砂清爽。
            var nose = cells.Where(p => p.Key.X <= 23 && p.Key.Y <= 27).ToArray();
            // Every moved cell is removed before any is rewritten. This clears the old bottom row,
            // and no shifted cell is erased by a later removal.
            foreach (var p in nose) cells.Remove(p.Key);
            foreach (var p in nose) cells[(p.Key.X, p.Key.Y - 1)] = p.Value;
            // Fills row 27 at the columns the upward shift left behind.
            Row(17, 27, 6, 0xF0E6D2);
        }
        if (frame is >= 2 and <= 6)
        {
            // Clears columns 14–21 from row 28 down before the paw rows are drawn. Frame 4 then
            // drops the cells at X≤23, Y≤27 by one row, using the same remove-then-write order as
            // frame 9.
            foreach (var p in cells.Keys.Where(p => p.X is >= 14 and <= 21 && p.Y >= 28).ToArray())
                cells.Remove(p);
            Row(20, 28, 4, 0xF0E6D2); Row(20, 29, 4, 0xD0BFA5); Row(20, 30, 3, 0x574D49);
            Row(21, 30, 3, 0xD0BFA5); Row(20, 31, 4, 0xD0BFA5);
            if (frame == 4)
            {
                var muzzle = cells.Where(p => p.Key.X <= 23 && p.Key.Y <= 27).ToArray();
                foreach (var p in muzzle) cells.Remove(p.Key);
                foreach (var p in muzzle) cells[(p.Key.X, p.Key.Y + 1)] = p.Value;
            }
            // Eye-coloured cells become cream. Two 3-cell rows of that colour are then drawn at
            // row 22, or at row 23 in frame 4 to follow the lowered cells.
            foreach (var p in cells.Where(p => p.Value == 0x342F35).Select(p => p.Key).ToArray())
                cells[p] = 0xF0E6D2;
            Row(9, 22 + (frame == 4 ? 1 : 0), 3, 0x342F35); Row(16, 22 + (frame == 4 ? 1 : 0), 3, 0x342F35);
            Row(18, 27, 3, 0xF0E6D2); Row(17, 28, 3, 0xF0E6D2);
            // Paw height varies by frame. Frames 2 and 6 are lowest, at rows 28–29, and frame 5 is
            // highest, reaching row 24. Frames 3 and 4 fall in between, and frame 4 adds a pink
            // cell at (12,26).
            if (frame is 2 or 6) { Row(15, 28, 4, 0xF0E6D2); Row(13, 29, 4, 0xD0BFA5); }
            else if (frame == 5) { Row(15, 27, 4, 0xF0E6D2); Row(13, 26, 4, 0xF0E6D2); Row(12, 25, 3, 0xF0E6D2); Row(11, 24, 3, 0xD0BFA5); }
            else
            {
                Row(15, 27, 4, 0xF0E6D2); Row(13, 27, 3, 0xF0E6D2); Row(12, 26 + (frame == 4 ? 1 : 0), 4, 0xD0BFA5);
                if (frame == 4) Row(12, 26, 1, 0xD59487);
            }
        }
        // Mirrors horizontally with X = 20 - 2·x - 2, so cell 0 lands at 18 and cell 9 at 0. Y
        // gets the same -64 lift as in PetBoxReturnTurn.
        return cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(20 - p.Key.X * 2 - 2, p.Key.Y * 2 - 64, 2, 2, p.Value)).ToArray();
    }
}
