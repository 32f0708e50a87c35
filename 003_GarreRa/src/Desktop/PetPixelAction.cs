/*
 * Turns an embedded 48×36 pixel grid into eight pre-rendered cat poses plus a separately drawn
 * feather toy, and maps a time offset onto a fixed thirteen-cel timeline. Each cel picks a pose
 * from the lazily built frame table and sets an offset and lift for the feather's hanging end, so
 * Cat and Feather called with the same cel stay in step. BuildFrames reads the grid once through
 * Source, edits a copy for each pose, and merges same-ink horizontal runs into patches at two
 * units per grid cell.
 */
namespace GarreRa.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

internal static class PetPixelAction
{
    /// <summary>
    /// Duration is the cel's length in timeline units; Pose must lie in 0–7 because it indexes the
    /// eight built frames; FeatherX shifts the cord's end sideways and FeatherRise lifts it toward
    /// the knob.
    /// </summary>
    internal record Cel(string Name, int Duration, int Pose, int FeatherX, int FeatherRise);
    /// <summary>The calico sprite's grid: 48 columns by 36 rows.</summary>
    internal const int Columns = 48, Rows = 36;

    /// <summary>
    /// Array order is playback order, and the durations add up to 1960, which is what Duration
    /// returns.
    /// </summary>
    internal static readonly Cel[] Cels =
    [
        // The cat leads. The feather follows the foreleg at a different rate.
        new("停驻", 240, 0, 0, 0),
        new("注意羽毛", 180, 1, 0, 0),
        new("收肩蓄力", 140, 2, 0, 0),
        new("抬爪", 120, 3, 0, 0),
        new("探爪", 100, 4, 0, 0),
        new("触碰", 80, 5, 0, 0),
        new("拨出", 80, 6, -6, 1),
        new("摆到外侧", 160, 4, -10, 3),
        new("收爪", 120, 3, -6, 1),
        new("回摆", 140, 2, 4, 0),
        new("余摆", 140, 1, 2, 0),
        new("眨眼", 180, 7, -2, 0),
        new("回到停驻", 280, 0, 0, 0)
    ];

    internal static int Duration => Cels.Sum(c => c.Duration);

    /// <summary>
    /// Walks cumulative cel ends and returns the first cel whose end lies beyond elapsed; for 300
    /// the ends are 240 then 420, so the result is cel 1. Zero, negative, NaN and infinite input
    /// give cel 0, and anything at or past 1960 gives the last cel.
    /// </summary>
    internal static int At(double elapsed)
    {
        if (!double.IsFinite(elapsed) || elapsed <= 0) return 0;
        var start = 0;
        for (var i = 0; i < Cels.Length; i++)
        {
            start += Cels[i].Duration;
            if (elapsed < start) return i;
        }
        return Cels.Length - 1;
    }

    /// <summary>The start of a cel on the reviewed timeline.</summary>
    internal static int Start(int cel) => Cels.Take(Math.Clamp(cel, 0, Cels.Length - 1)).Sum(c => c.Duration);

    /// <summary>
    /// Built on first access and reused afterwards, so the sprite resource is parsed once per
    /// process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Frames = new(BuildFrames);
    /// <summary>
    /// Out-of-range cel indexes are clamped, then that cel's pose selects the frame.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int cel) =>
        Frames.Value[Cels[Math.Clamp(cel, 0, Cels.Length - 1)].Pose];

        internal static string[] Source()
    {
        using var stream = typeof(PetPixelAction).Assembly
            .GetManifestResourceStream("PetPixelAction.Calico.json") ?? throw new InvalidOperationException("Accepted calico sprite missing.");
        using var document = JsonDocument.Parse(stream);
        // The dimensions must match the constants because BuildFrames addresses cells as y * 48 +
        // x.
        if (document.RootElement.GetProperty("width").GetInt32() != Columns ||
            document.RootElement.GetProperty("height").GetInt32() != Rows)
            throw new InvalidOperationException("Unexpected calico dimensions.");
        // Null entries become ".", which BuildFrames treats as transparent; every other entry is
        // kept as a palette key.
        return [.. document.RootElement.GetProperty("pixels").EnumerateArray()
            .Select(p => p.ValueKind == JsonValueKind.Null ? "." : p.GetString()!)];
    }

    private static IReadOnlyList<PetShellGeometry.Patch>[] BuildFrames()
    {
        var source = Source();
        const int w = Columns, h = Rows;
        // Keys are the single-letter inks used by the sprite data and the edits below; an ink
        // missing from this map makes the palette lookup in the run loop throw
        // KeyNotFoundException.
        var palette = new Dictionary<string, uint>
        {
            ["w"] = 0xF0E6D2u, ["s"] = 0xD0BFA5u, ["o"] = 0xD59A5Bu, ["r"] = 0xAF7647u,
            ["k"] = 0x5D565Cu, ["g"] = 0x81716Eu, ["p"] = 0xD59487u, ["e"] = 0x342F35u, ["b"] = 0x574D49u
        };
        var frames = new IReadOnlyList<PetShellGeometry.Patch>[8];
        for (var pose = 0; pose < 8; pose++)
        {
            // Each pose edits its own copy so no pose's changes leak into the next.
            var pixels = (string[])source.Clone();
            // Fills a rectangle of grid cells with one ink, silently dropping cells outside the
            // grid.
            void R(int x, int y, int width, int height, string ink)
            {
                for (var yy = y; yy < y + height; yy++)
                    for (var xx = x; xx < x + width; xx++)
                        if (xx >= 0 && xx < w && yy >= 0 && yy < h) pixels[yy * w + xx] = ink;
            }

            if (pose != 0)
            {
                // Every pose but 0 turns the sprite's "e" cells into "w" and redraws the eyes at
                // row 15: pose 7 as two 3-wide horizontal marks, the others as two 1×2 vertical
                // marks.
                for (var i = 0; i < pixels.Length; i++) if (pixels[i] == "e") pixels[i] = "w";
                // Closed lids remain within the silhouette, visibly at rest.
                if (pose == 7) { R(9, 15, 3, 1, "e"); R(16, 15, 3, 1, "e"); }
                else { R(9, 15, 1, 2, "e"); R(16, 15, 1, 2, "e"); }
            }

            // Poses 2–6 clear a 7×7 block at column 16, row 24, cap the cut with a short edge row,
            // then draw a raised limb.
            if (pose is >= 2 and <= 6)
            {
                // Quadruped and tail stay uninterrupted. The standing leg's
                // straight silhouette gains a broad limb, replacing its small foot.
                R(16, 24, 7, 7, ".");
                R(17, 23, 6, 2, "b"); R(18, 23, 5, 1, "w");
                // One Action-reviewed limb, emerging from the straight leg.
                // No stacked verticals and no projecting orphan oval; each limb is
                // one cohesive bend that continues into the paw at its ends.
                var joints = pose switch
                {
                    2 => new[] { (24, 17, 22), (25, 16, 21), (26, 15, 20), (27, 15, 19) },
                    3 => new[] { (23, 16, 22), (24, 14, 21), (25, 13, 18), (26, 13, 16) },
                    4 => new[] { (23, 15, 22), (24, 12, 21), (25, 10, 18), (26, 9, 14) },
                    5 => new[] { (23, 15, 22), (24, 10, 21), (25, 6, 17), (26, 5, 11) },
                    _ => new[] { (22, 15, 21), (23, 9, 20), (24, 4, 16), (25, 3, 9) }
                };
                // Each joint is (row, left, right): the whole span is filled with "b", then the
                // inner cells with "w", leaving a one-cell "b" edge on each side and at least one
                // "w" cell.
                foreach (var (y, left, right) in joints)
                    R(left, y, right - left + 1, 1, "b");
                foreach (var (y, left, right) in joints)
                    R(left + 1, y, Math.Max(1, right - left - 1), 1, "w");
                var tip = joints[^1];
                // The last joint gets an "s" run starting one cell in from its left end, at least
                // 2 wide; for pose 2, joint (27, 15, 19) gives cells 16–18 of row 27.
                R(tip.Item2 + 1, tip.Item1, Math.Max(2, tip.Item3 - tip.Item2 - 1), 1, "s");
                R(20, 22, 2, 2, "w");
            }

            // Scans each row left to right, extending a run while the ink repeats; a run of n
            // cells starting at (x, y) becomes one patch at (2x, 2y) sized 2n by 2, and "." runs
            // produce nothing.
            var patches = new List<PetShellGeometry.Patch>();
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w;)
                {
                    var ink = pixels[y * w + x];
                    var end = x + 1;
                    while (end < w && pixels[y * w + end] == ink) end++;
                    if (ink != ".")
                        patches.Add(new(x * 2, y * 2, (end - x) * 2, 2, palette[ink]));
                    x = end;
                }
            frames[pose] = patches;
        }
        return frames;
    }

    /// <summary>
    /// Feeds the clamped cel's feather offset and lift into DrawFeather with a fixed cord length of
    /// 20.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Feather(int cel) =>
        DrawFeather(Cels[Math.Clamp(cel, 0, Cels.Length - 1)].FeatherX,
            Cels[Math.Clamp(cel, 0, Cels.Length - 1)].FeatherRise, 20);

    internal static IReadOnlyList<PetShellGeometry.Patch> DrawFeather(int featherX, int featherRise, int cordLength)
    {
        var 羽 = new List<PetShellGeometry.Patch>();
        // A narrow wire-like cord descends from its knob and curves down; the
        // club remains short at the tip.
        void R(int x, int y, int w, int o, uint ink) => 羽.Add(new(x * 2, y * 2, w * 2, o * 2, ink));
        // R doubles every grid coordinate into patch units; this first call draws the knob bar
        // across columns 4–16.
        R(4, 0, 13, 2, 0x514936u);
        int startX = 4, startY = 1;
        // The cord runs from (4, 1) to the shifted end; with offset -10 and lift 3 the end is (-6,
        // 17), so drawing can extend left of zero.
        int endX = 4 + featherX, endY = cordLength - featherRise;
        var absX = Math.Abs(endX - startX);
        var stepX = startX < endX ? 1 : -1;
        var negY = -Math.Abs(endY - startY);
        var stepY = startY < endY ? 1 : -1;
        // Integer error-term line stepping: each pass plots a cell, then moves in x, y or both
        // according to the doubled error, reaching the end cell exactly.
        var error = absX + negY;
        while (true)
        {
            R(startX, startY, 1, 1, 0xC6B387u);
            if (startX == endX && startY == endY) break;
            var doubled = 2 * error;
            if (2 * error >= negY) { error += negY; startX += stepX; }
            if (doubled <= absX) { error += absX; startY += stepY; }
        }
        // A 3-wide, 2-tall block centred on the end cell joins the cord to the tuft below it.
        R(endX - 1, endY, 3, 2, 0xC6B387u);
        for (var y = 0; y < 10; y++)
        {
            // Half-widths over the ten rows run 1,2,3,3,3,4,3,2,1,1, and each row is 2r+1 cells
            // wide.
            var radius = y < 5 ? Math.Min(y + 1, 3) : Math.Max(1, 9 - y);
            // Rows drift one cell toward the offset side from row 4 and two cells from row 8; a
            // zero offset keeps the tuft straight.
            var sway = featherX == 0 ? 0 : Math.Sign(featherX) * (y / 4);
            R(endX + sway - radius, endY + 2 + y, radius * 2 + 1, 1, y < 5 ? 0x7F9290u : 0xB0B7A3u);
            R(endX + sway, endY + 2 + y, 1, 1, 0x514936u);
        }
        return 羽;
    }
}
