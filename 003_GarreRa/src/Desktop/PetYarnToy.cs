/*
 * Builds the frames of a yarn-ball animation as lists of 2×2 coloured patches, driven by the Cels
 * table of ball offsets and durations. Each frame's offset feeds two drawings: a ball body whose
 * thread lines rotate with distance travelled, and a tail whose chain of points carries state from
 * one frame to the next. Frames are built lazily on first request and cached for three colour
 * variants. Ball returns the tail patches followed by the body patches for one frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

internal static class PetYarnToy
{
    // The ball animation as plain data: each cel holds the ball's horizontal
    // offset and how long (in ms) it is shown.
    internal readonly record struct Cel(int BallX, int Duration);

    /// <summary>
    /// BallX is in patch units: it is added directly to body patch X and halved to art pixels for
    /// the tail. Durations also drive tail settling, so retiming a cel changes the tail shape.
    /// </summary>
    internal static readonly Cel[] Cels =
    [
        new(0, 500), new(0, 240), new(0, 160), new(0, 160),
        new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 200), new(0, 100),
        new(6, 65),  new(12, 65), new(18, 65), new(22, 65), new(24, 90), new(26, 90), new(28, 90),
        new(30, 65), new(32, 65), new(34, 65), new(36, 65), new(38, 65), new(40, 65), new(42, 65), new(44, 65), new(46, 65), new(48, 65), new(50, 65), new(52, 65), new(54, 65),
        new(54, 65), new(56, 65), new(56, 65), new(58, 65), new(58, 65), new(60, 65), new(60, 65), new(60, 65), new(62, 65), new(62, 65), new(62, 65), new(64, 65),
        new(64, 95), new(64, 95), new(64, 95), new(64, 95), new(64, 130), new(64, 90), new(64, 110), new(64, 240),
        new(64, 500), new(64, 170),
        new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 60), new(64, 120), new(64, 150), new(64, 180), new(64, 300), new(64, 100),
        new(58, 65), new(52, 65), new(46, 65), new(42, 65), new(40, 90), new(38, 90), new(36, 90),
        new(34, 65), new(32, 65), new(30, 65), new(28, 65), new(26, 65), new(24, 65), new(22, 65), new(20, 65), new(18, 65), new(16, 65), new(14, 65), new(12, 65), new(10, 65), new(10, 65), new(8, 65), new(8, 65), new(6, 65), new(6, 65), new(4, 65), new(4, 65), new(4, 65), new(2, 65), new(2, 65), new(2, 65), new(0, 65),
        new(0, 95), new(0, 95), new(0, 95), new(0, 95), new(0, 130), new(0, 90), new(0, 110), new(0, 240),
        new(0, 650), new(0, 170),
        new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 60), new(0, 120), new(0, 150), new(0, 180), new(0, 130), new(0, 100),
        new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 100), new(0, 150), new(0, 180), new(0, 200), new(0, 650),
    ];

    internal static int FrameCount => Cels.Length;

    /// <summary>
    /// Out-of-range inputs are clamped rather than rejected: colour 5 uses variant 2, and frame -1
    /// uses frame 0.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Ball(int frame, int color)
        => Balls.Value[Math.Clamp(color, 0, 2)][Math.Clamp(frame, 0, FrameCount - 1)];

    internal static IReadOnlyList<PetShellGeometry.Patch> Tail(int frame, int color)
        => Tails.Value[Math.Clamp(color, 0, 2)][Math.Clamp(frame, 0, FrameCount - 1)];

    internal static IReadOnlyList<PetShellGeometry.Patch> BallBody(int frame, int color)
        => Bodies.Value[Math.Clamp(color, 0, 2)][Math.Clamp(frame, 0, FrameCount - 1)];

    // The tail is a chain of points that eases toward a target shape picked
    // from the ball's direction of travel and how long it has been resting.
    // Frames are built once and cached per colour.
    private static readonly System.Lazy<(int X, int Y)[][]> TailCels = new(BuildTails);
    /// <summary>
    /// Indexed [colour][frame]. Each body depends only on its cel's BallX, so frames are
    /// independent.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<PetShellGeometry.Patch>[][]> Bodies = new(() => Enumerable.Range(0, 3).Select(
        color => Cels.Select(c => DrawBallBody(c.BallX, color)).ToArray()).ToArray());
    /// <summary>
    /// The tail points come from TailCels, which is shared by all colours because the shape is
    /// colour-independent; only the paint differs.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<PetShellGeometry.Patch>[][]> Tails = new(() => Enumerable.Range(0, 3)
        .Select(color => Enumerable.Range(0, FrameCount).Select(f => DrawTail(f, color)).ToArray()).ToArray());
    /// <summary>
    /// Calls Tail and BallBody, so first use also forces the Tails and Bodies caches.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<PetShellGeometry.Patch>[][]> Balls = new(() => Enumerable.Range(0, 3)
        .Select(color => Enumerable.Range(0, FrameCount)
            .Select(f => Tail(f, color).Concat(BallBody(f, color)).ToArray()).ToArray()).ToArray());

    private static (int X, int Y)[][] BuildTails()
    {
        // Target tail shapes in art pixels, relative to the ball. Shape X is
        // the resting shape and the settled shape after moving left; shape W
        // is used right after moving left; shape Y right after moving right;
        // shape Z once a rightward move has settled.
        (int X, int Y)[] shapeX = [(11, 12), (14, 13), (17, 12), (20, 13), (22, 12), (23, 11)];
        (int X, int Y)[] shapeY = [(11, 12), (8, 13), (4, 13), (0, 12), (-4, 12), (-7, 11)];
        (int X, int Y)[] shapeZ = [(11, 12), (8, 13), (5, 12), (2, 13), (-1, 12), (-3, 11)];
        (int X, int Y)[] shapeW = [(11, 12), (15, 13), (19, 13), (23, 12), (26, 12), (28, 11)];
        // The chain starts on shape X with no ball offset, which matches frame 0 because its BallX
        // is 0.
        var chain = shapeX.ToArray();
        var frames = new (int X, int Y)[FrameCount][];
        var trend = 0;
        var trendFor = 0;
        for (var frame = 0; frame < FrameCount; frame++)
        {
            var ballX = Cels[frame].BallX / 2;
            // On frame 0 the previous position equals the current one, so delta is 0 and the trend
            // stays 0.
            var prevX = frame == 0 ? ballX : Cels[frame - 1].BallX / 2;
            var delta = ballX - prevX;
            if (delta != 0)
            {
                trend = Math.Sign(delta);
                trendFor = 0;
            }
            else if (frame > 0)
            {
                // trendFor adds the previous cel's duration, giving the milliseconds the ball has
                // been still. Frame 45 reaches 64 moving right; frame 46 adds 65 (65 < 150, shape
                // Y); frame 47 adds 95 (160, shape Z).
                trendFor += Cels[frame - 1].Duration;
            }

            // A trend of 0 only occurs before the first move, which falls to shape X.
            var shape = (trend, trendFor < 150) switch
            {
                (-1, true) => shapeW,
                (-1, _) => shapeX,
                (1, true) => shapeY,
                (1, _) => shapeZ,
                _ => shapeX,
            };
            // While moving, one segment per frame is lifted a pixel: index i is segment s = i + 1,
            // lifted when frame % 4 == s % 4, so the lift walks along the tail.
            var target = new[] { (ballX + shape[0].X, 12) }
                .Concat(shape.Skip(1).Select((p, i) =>
                {
                    var wiggle = delta != 0 && frame % 4 == (i + 1) % 4 ? 1 : 0;
                    return (ballX + p.Item1, p.Item2 - wiggle);
                }))
                .ToArray();
            // The root is pinned to the ball at art (11, 12) each frame, so only segments 1 onward
            // lag behind.
            chain[0] = (ballX + 11, 12);
            for (var s = 1; s < chain.Length; s++)
            {
                // Segments move toward their target by at most 3 pixels (first two) or 2 pixels in
                // X and 1 in Y per frame. At frame 14, ballX is 3, and segment 1 moves from X 14
                // toward 3 + 8 = 11. That is exactly 3, so it lands at 11, within 4 of the root at
                // 14.
                var sag = s < 3 ? 3 : 2;
                chain[s] = (
                    chain[s].X + Math.Clamp(target[s].Item1 - chain[s].X, -sag, sag),
                    chain[s].Y + Math.Clamp(target[s].Item2 - chain[s].Y, -1, 1));
                // Keep each segment within four pixels of the previous one
                // horizontally.
                chain[s].X = Math.Clamp(chain[s].X, chain[s - 1].X - 4, chain[s - 1].X + 4);
            }

            // Copied because chain is mutated again on the next frame.
            frames[frame] = chain.ToArray();
        }

        return frames;
    }

    private static IReadOnlyList<PetShellGeometry.Patch> DrawTail(int frame, int color)
    {
        var accent = Accent(color);
        // A set, because consecutive segments share endpoints and each cell should yield one
        // patch.
        var cells = new HashSet<(int X, int Y)>();
        var points = TailCels.Value[frame];
        for (var s = 1; s < points.Length; s++)
        {
            Line(points[s - 1], points[s], p => cells.Add(p));
        }

        // Uses the same Y*2 - 28 mapping as the body, so tail art point (11, 12) lands on the body
        // cell at (11, 12). Tail X already includes the ball offset.
        return cells.OrderBy(p => p.Y).ThenBy(p => p.X)
            .Select(p => new PetShellGeometry.Patch(p.X * 2, p.Y * 2 - 28, 2, 2, accent))
            .ToArray();
    }

    // The body is a filled disc shifted by the ball's travel; the thread lines
    // drawn across it are rotated in eighth-turn steps derived from the travel
    // so the ball appears to roll.
    private static IReadOnlyList<PetShellGeometry.Patch> DrawBallBody(int travel, int color)
    {
        var cells = new Dictionary<(int X, int Y), uint>();
        var accent = Accent(color);
        // The outline, comet and thread colours follow the same variant choice as Accent: 1 and 2
        // are explicit, and anything else uses the default.
        var outline = color == 1 ? 6124403u : color == 2 ? 10118987u : 8221311u;
        var comet = color == 1 ? 10794667u : color == 2 ? 14727563u : 13221572u;
        var thread = color == 1 ? 12634286u : color == 2 ? 15782048u : 14009521u;
        for (var y = 0; y <= 14; y++)
        {
            for (var x = 0; x <= 14; x++)
            {
                // Keeps cells within radius 7 of centre (7, 7) in the 15×15 grid.
                if ((x - 7) * (x - 7) + (y - 7) * (y - 7) > 49)
                {
                    continue;
                }

                // The checks run in order, so the bottom band y ≥ 11 wins over the right-side and
                // upper-left rules.
                cells[(x, y)] = y >= 11 ? outline
                    : x >= 12 && y >= 6 ? outline
                    : x <= 5 && y <= 5 ? comet
                    : accent;
            }
        }

        // travel / 14 is a roll angle in radians, rounded to the nearest eighth turn. For travel
        // 6: 0.43 / 0.785 ≈ 0.55 rounds to 1, giving π/4. For travel 64: 4.57 / 0.785 ≈ 5.82
        // rounds to 6, giving 3π/2.
        var angle = Math.Round(travel / 14.0 / (Math.PI / 4)) * Math.PI / 4;
        (int X, int Y) Map((int X, int Y) p) => (
            (int)Math.Round(7 + (p.X - 7) * Math.Cos(angle) - (p.Y - 7) * Math.Sin(angle)),
            (int)Math.Round(7 + (p.X - 7) * Math.Sin(angle) + (p.Y - 7) * Math.Cos(angle)));
        void Paint((int X, int Y) p)
        {
            // Rotated thread points that fall outside the disc are dropped.
            if (cells.ContainsKey(p))
            {
                cells[p] = thread;
            }
        }

        // The rotating thread lines, painted only where they cross the body.
        foreach (var line in new[]
        {
            new[] { (3, 3), (4, 6), (7, 9), (11, 11) },
            new[] { (6, 1), (6, 4), (9, 7), (13, 8) },
            new[] { (1, 7), (3, 9), (6, 12), (7, 13) },
        })
        {
            // Endpoints are rotated first and then joined by Line, so the rotated threads stay
            // continuous instead of gapped.
            for (var s = 1; s < line.Length; s++)
            {
                Line(Map(line[s - 1]), Map(line[s]), Paint);
            }
        }

        // The body shifts by the raw travel in patch units, unlike the tail, which halves it to
        // art pixels and doubles it back.
        return cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2 + travel, p.Key.Y * 2 - 28, 2, 2, p.Value))
            .ToArray();
    }

    private static uint Accent(int color) => color switch { 1 => 0x7F_92_90u, 2 => 0xC8_92_64u, _ => 0xA8_9B_A3u };

    /// <summary>
    /// Integer Bresenham line for any direction. It calls pixel for every cell including both
    /// endpoints, and calls it once when from equals to.
    /// </summary>
    private static void Line((int X, int Y) from, (int X, int Y) to, Action<(int X, int Y)> pixel)
    {
        int x = from.X, y = from.Y;
        var dx = Math.Abs(to.X - x);
        var sx = x < to.X ? 1 : -1;
        var dy = -Math.Abs(to.Y - y);
        var sy = y < to.Y ? 1 : -1;
        // dy is negative, so error tracks the signed distance from the ideal line. e2 ≥ dy steps X
        // and e2 ≤ dx steps Y; both can hold, which gives a diagonal step.
        var error = dx + dy;
        while (true)
        {
            pixel((x, y));
            if (x == to.X && y == to.Y)
            {
                break;
            }

            var e2 = error * 2;
            if (e2 >= dy)
            {
                error += dy;
                x += sx;
            }

            if (e2 <= dx)
            {
                error += dx;
                y += sy;
            }
        }
    }
}
