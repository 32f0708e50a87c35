/*
 * Builds a fixed, timed animation of the cat stalking, pouncing on, catching and tugging a yarn
 * ball, and renders each frame as pixel patches. Build lists the cels in playback order, and each
 * one ties a cat pose and horizontal position to a PetYarnToy frame. Sequence exposes each cel's
 * index and duration to a player. Cat drawings are made lazily, once for all cels: rest, ear and
 * blink reuse idle sprites, while every other pose reshapes the alert idle sprite on a 2-unit grid
 * and redraws the legs. All frame accessors clamp the index, so out-of-range frames show the first
 * or last cel.
 */
using GarreRa.Core;

namespace GarreRa.Desktop;

/// <summary>
/// Pixel-art frames of the cat playing with the yarn ball, with their timings.
/// </summary>
internal static class PetPixelYarnAction
{
    /// <summary>
    /// X offsets the cat and BallX is copied from the toy frame. Phase picks a variant within a
    /// pose, Rise raises the cat during the pounce, Duration is the hold time that Sequence
    /// exposes, and ToyFrame selects the yarn drawing.
    /// </summary>
    internal readonly record struct Cel(
        Pose Pose,
        int X,
        int BallX,
        bool Right,
        int Phase,
        int Rise,
        int Duration,
        int ToyFrame);

    /// <summary>
    /// Static initializers run in textual order, so Cels must stay above Sequence and Cats, which
    /// read it.
    /// </summary>
    internal static readonly Cel[] Cels = Build();
    internal static int FrameCount => Cels.Length;
    internal static readonly (int Frame, int Duration)[] Sequence =
        Cels.Select((c, i) => (i, c.Duration)).ToArray();

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>[]> Cats = new(
        () => Cels.Select(DrawCat).ToArray());
    /// <summary>
    /// Bounding box of every cat frame together with every colour-0 ball frame, with its origin at
    /// the minimum corner; reading it forces Cats to draw every frame.
    /// </summary>
    internal static readonly Lazy<PetDecorationLayout.Box> Envelope = new(() =>
    {
        PetShellGeometry.Patch[] all = Enumerable.Range(0, FrameCount)
            .SelectMany(i => Cat(i).Concat(Ball(i, 0))).ToArray();
        float x = all.Min(p => p.X); float y = all.Min(p => p.Y);
        return new PetDecorationLayout.Box(x, y, all.Max(p => p.X + p.Width) - x, all.Max(p => p.Y + p.Height) - y);
    });
    /// <summary>
    /// For example, frame -3 gives cel 0, and FrameCount + 5 gives the last cel.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Cats.Value[Math.Clamp(frame, 0, FrameCount - 1)];
    internal static IReadOnlyList<PetShellGeometry.Patch> Ball(int frame, int color) =>
        PetYarnToy.Ball(Cels[Math.Clamp(frame, 0, FrameCount - 1)].ToyFrame, color);
    internal static IReadOnlyList<PetShellGeometry.Patch> Tail(int frame, int color) =>
        PetYarnToy.Tail(Cels[Math.Clamp(frame, 0, FrameCount - 1)].ToyFrame, color);
    internal static IReadOnlyList<PetShellGeometry.Patch> BallBody(int frame, int color) =>
        PetYarnToy.BallBody(Cels[Math.Clamp(frame, 0, FrameCount - 1)].ToyFrame, color);
    /// <summary>
    /// Toy frame 0 moved down 28 units, independent of any cel.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> RestingBall(int color) =>
        PetYarnToy.Ball(0, color).Select(p => p with { Y = p.Y + 28 }).ToArray();

    private static Cel[] Build()
    {
        var c = new List<Cel>();
        // Right is always true and BallX is read from the toy's own frame, so every toy index
        // passed here must exist in PetYarnToy.Cels.
        void O(
            Pose p,
            int x,
            int toy,
            int d,
            int phase = 0,
            int rise = 0) => c.Add(
                new Cel(p,
                    x,
                    PetYarnToy.Cels[toy].BallX,
                    true,
                    phase,
                    rise,
                    d,
                    toy));
        O(Pose.Rest, -76, 0, 460);
        O(Pose.Ear, -76, 0, 180);
        O(Pose.Crouch, -76, 0, 180);
        O(Pose.Watch, -76, 0, 260);
        O(Pose.Wiggle, -76, 0, 100); O(Pose.Wiggle, -76, 0, 110, 1); O(Pose.Wiggle, -76, 0, 160, 2);
        // Approach: x goes from -74 to -60 in steps of 2, the first four steps are held 110 and
        // the rest 90, and the phase cycles 0 to 3.
        for (int i = 0; i < 8; i++) O(Pose.Stalk, -74 + i * 2, 0, i < 4 ? 110 : 90, i % 4);
        O(Pose.Lift, -60, 13, 230); O(Pose.Tap, -60, 13, 100);
        // Toy frames 14 and 15 use Release and 16 and 17 use Watch; only frame 17 is held longer,
        // at 160.
        for (int f = 14; f <= 17; f++)
            O(f < 16 ? Pose.Release : Pose.Watch, -60, f, f == 17 ? 160 : 85, f - 14);
        for (int f = 18; f <= 25; f++) O(Pose.Stalk, -58 + (f - 18) * 2, f, 95, (f - 18) % 4);
        O(Pose.Wiggle, -44, 26, 110, 1); O(Pose.Wiggle, -44, 27, 100, 2);
        O(Pose.Spring, -44, 28, 90, 0);
        var jump = new[] { 0, 2, 4, 6, 10, 12, 10, 8, 6, 4, 2, 0 };
        // Pounce: x advances 4 per cel from -40 to 4, phase steps up every three cels, and Rise
        // follows jump, peaking at 12 on the sixth cel.
        for (int i = 0; i < 12; i++)
            O(Pose.Pounce, -40 + i * 4, 29 + i, 55, i < 3 ? 0 : i < 6 ? 1 : i < 9 ? 2 : 3, jump[i]);
        O(Pose.Land, 4, 41, 85); O(Pose.Land, 4, 42, 120, 1);
        // Toy frames 43 to 49 are held 75, 50 to 52 are held 100 and 53 is held 280; phase
        // switches to 1 from frame 48.
        for (int f = 43; f <= 53; f++) O(Pose.Catch, 4, f, f < 50 ? 75 : f == 53 ? 280 : 100, f >= 48 ? 1 : 0);
        O(Pose.Peek, 4, 54, 260);
        O(Pose.Peek, 4, 54, 210, 1);
        O(Pose.Release, 4, 54, 170);
        O(Pose.Peek, 4, 54, 260, 2);
        O(Pose.Hook, 4, 73, 210); O(Pose.Lift, 4, 73, 160, 1); O(Pose.Tap, 4, 73, 100, 1);
        // Tug loop: a cel counts as a grab when the ball's BallX differs from the previous toy
        // frame, and the cat stays 60 left of the ball. Within each 8-frame cycle, grabs use Pull
        // for the first four and Backstep for the last four; other frames Hook and hold 110.
        for (int f = 74; f <= 109; f++)
        {
            int i = (f - 74) % 8;
            bool grab = PetYarnToy.Cels[f].BallX != PetYarnToy.Cels[f - 1].BallX;
            O(grab ? (i < 4 ? Pose.Pull : Pose.Backstep) : Pose.Hook,
                PetYarnToy.Cels[f].BallX - 60, f, grab ? 85 : 110, i % 4);
            // At toy frames 86 and 98 a catch, peek and hook pause is inserted without advancing
            // the toy frame.
            if (f is 86 or 98) { O(Pose.Catch, PetYarnToy.Cels[f].BallX - 60, f, 160, 2); O(Pose.Peek, PetYarnToy.Cels[f].BallX - 60, f, 220, 1); O(Pose.Hook, PetYarnToy.Cels[f].BallX - 60, f, 130); }
        }
        O(Pose.Catch, -60, 110, 150, 2); O(Pose.Release, -60, 111, 130); O(Pose.Peek, -60, 112, 200, 1);
        O(Pose.Crouch, -60, 113, 180);
        // Retreat from -62 to -76 while the ball holds toy frame 114, ending where the first cel
        // starts.
        for (int i = 0; i < 8; i++) O(Pose.Backstep, -62 - i * 2, 114, 95, i % 4);
        O(Pose.Crouch, -76, 144, 180, 1); O(Pose.Rest, -76, 144, 180);
        O(Pose.Blink, -76, 144, 180); O(Pose.Rest, -76, 144, 600);
        return [.. c];
    }

    /// <summary>
    /// Maps patches onto a grid of 2-unit cells, and later patches overwrite earlier ones. For
    /// example, a patch at X 4, Y 6 with width 4 and height 2 fills cells (2,3) and (3,3).
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> patches)
    {
        var cells = new Dictionary<(int, int), uint>();
        foreach (var p in patches)
            for (int y = (int)p.Y / 2; y < (p.Y + p.Height) / 2; y++)
                for (int x = (int)p.X / 2; x < (p.X + p.Width) / 2; x++)
                    cells[(x, y)] = p.Color;
        return cells;
    }

    internal enum Pose { Rest, Ear, Rise, Stand, Walk, Lift, Tap, Catch, Crouch, Wiggle, Stalk,
        Watch, Spring, Pounce, Land, Peek, Release, Hook, Pull, Backstep, Blink }

    /// <summary>
    /// Flips each patch horizontally inside a 96-wide frame, then places it at c.X and lifts it by
    /// 64 plus Rise. For example, a patch at X 10 with width 2 and c.X of -76 lands at -76 + 84 =
    /// 8.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> DrawCat(Cel c) =>
        (c.Pose is Pose.Rest or Pose.Ear or Pose.Blink
            ? PetIdleSprites.Local(PetIdleLife.Mood.Awake, 0,
                c.Pose == Pose.Ear ? 3 : c.Pose == Pose.Blink ? 1 : 0)
            : PlayPose(c))
        .Select(p => p with { X = c.X + (c.Right ? 96 - p.X - p.Width : p.X), Y = p.Y - 64f - c.Rise })
        .ToArray();

    /// <summary>
    /// Works in unmirrored grid cells: it shifts the alert sprite's body rows by pose, closes seams
    /// opened by the shifts, then draws legs and paws with bars.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> PlayPose(Cel c)
    {
        var ink = Cells(PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true));
        const uint Cream = 0xF0E6D2, Pad = 0xD0BFA5, Far = 0x81716E, Eye = 0x342F35;
        var cells = new Dictionary<(int X, int Y), uint>();
        // Drops are added to y. chestDrop moves the front columns, while chestDrop0 sets the front
        // leg tops and the slope across the middle; the two differ only for Peek phase 1 and Land
        // phase 0.
        int surge = c.Pose is Pose.Catch or Pose.Crouch or Pose.Wiggle or Pose.Spring or Pose.Peek
            or Pose.Pull ? 1 : 0;
        int chestDrop = c.Pose switch { Pose.Spring => 3, Pose.Peek => c.Phase == 1 ? 1 : 3,
            Pose.Land => c.Phase == 0 ? 3 : 2, _ => surge > 0 ? 2 : c.Pose == Pose.Stalk ? 1 : 0 };
        int chestDrop0 = c.Pose == Pose.Spring ? 3 : surge > 0 || c.Pose == Pose.Land ? 2 :
            c.Pose == Pose.Stalk ? 1 : 0;
        int hipDrop = c.Pose == Pose.Spring ? 2 : c.Pose == Pose.Wiggle && c.Phase == 1 ||
            (c.Pose == Pose.Land && c.Phase == 1) ? 1 : 0;
        // lift and nudge are added to x, not y, for the front and rear body columns.
        int lift = c.Pose is Pose.Peek or Pose.Pull ? -1 : 0;
        int nudge = c.Pose == Pose.Wiggle && c.Phase == 1 ? 1 : 0;
        bool pounce = c.Pose == Pose.Pounce;
        int ph = c.Phase % 4;
        int[] spread = [-1, 0, 1, 0];
        int[] stride = [1, 0, 0, 1];
        // Rear legs use the opposite half of the cycle; Stalk phase 0 gives front -1 and rear +1,
        // and Pull and Backstep reverse the signs.
        int frontReach = c.Pose == Pose.Stalk ? spread[ph] : c.Pose is Pose.Pull or Pose.Backstep ? -spread[ph] : 0;
        int rearReach = c.Pose == Pose.Stalk ? spread[(ph + 2) % 4] : c.Pose is Pose.Pull or Pose.Backstep ? -spread[(ph + 2) % 4] : 0;
        // Far legs are drawn before the body, so the body cells overwrite them.
        if (!pounce)
        {
            Print(22, false, true, -frontReach, c.Pose == Pose.Stalk ? stride[(ph + 2) % 4] : 0);
            Print(35, true, true, -rearReach, c.Pose == Pose.Land && c.Phase == 0 ? 2 : 0);
        }
        var moved = new Dictionary<(int X, int Y), (int X, int Y)>();
        // Only rows above 25 are kept; the sprite's own legs are discarded and redrawn.
        foreach (var scaled in ink.Where(p => p.Key.Y < 25))
        {
            var (x, y) = scaled.Key;
            // Middle columns ease from chest to hip; with chestDrop0 2 and hipDrop 0, x 24 drops
            // 2, x 27 drops 1 and x 30 drops 0.
            int group = x <= 23 ? chestDrop : x >= 31 && x < 38 ? hipDrop :
                x >= 38 ? hipDrop : Math.Max(hipDrop, chestDrop0 - (x - 24) / 3);
            int bodyLift = x <= 23 ? lift : x >= 31 && x < 38 ? nudge : 0;
            // The head and tail region takes a pose-specific rigid offset that replaces the column
            // offset.
            if (x >= 38 && y <= 15)
            {
                bool head = y <= 11;
                int rigid = bodyLift + (c.Pose switch
                {
                    Pose.Wiggle => (head ? c.Phase == 2 : c.Phase == 1) ? 1 : 0,
                    Pose.Pounce => head ? (c.Phase >= 2 ? -1 : 0) : c.Phase == 1 ? 1 : 0,
                    Pose.Catch or Pose.Peek => (head && c.Phase == 1) ? 1 : 0,
                    Pose.Pull or Pose.Backstep => head ? (ph == 2 ? -1 : 0) : ph == 1 ? -1 : 0,
                    _ => 0
                });
                bodyLift = rigid;
            }
            if (x is >= 17 and <= 21 && y <= 9 && c.Pose == Pose.Wiggle && c.Phase == 2) bodyLift++;
            cells[(x + bodyLift, y + group)] = scaled.Value;
            moved[(x, y)] = (x + bodyLift, y + group);
        }
        // Where neighbouring columns moved apart, a line of the seam colour is stepped from the
        // seam cell towards its neighbour. For example, from (23,13) to (24,10) this fills (24,12)
        // and (24,11). TryAdd keeps existing cells.
        foreach (int seam in new[] { 23, 30, 37 })
            foreach (var straight in moved.Where(p => p.Key.X == seam).ToArray())
                if (moved.TryGetValue((seam + 1, straight.Key.Y), out var kneeE))
                {
                    var from = straight.Value; uint color = ink[straight.Key];
                    while (Math.Max(Math.Abs(kneeE.X - from.X), Math.Abs(kneeE.Y - from.Y)) > 1)
                    {
                        from = (from.X + Math.Sign(kneeE.X - from.X),
                            from.Y + Math.Sign(kneeE.Y - from.Y));
                        cells.TryAdd(from, color);
                    }
                }
        // The pounce replaces all four legs with fixed bars per phase.
        if (pounce)
        {
            Bar(22, 25, 3, Far);
            if (c.Phase == 0)
            {
                Bar(22, 26, 3, Far); Bar(21, 27, 3, Far); Bar(20, 28, 3, Far);
                Bar(33, 25, 4, Cream); Bar(34, 26, 3, Cream); Bar(35, 27, 3, Cream); Bar(35, 28, 3, Pad);
                Bar(18, 25, 3, Cream); Bar(16, 26, 4, Cream); Bar(14, 27, 4, Pad);
            }
            else if (c.Phase == 1)
            {
                Bar(22, 26, 3, Far); Bar(21, 27, 3, Far);
                Bar(32, 25, 4, Cream); Bar(32, 26, 3, Cream); Bar(31, 27, 4, Pad);
                Bar(18, 25, 3, Cream); Bar(16, 26, 4, Cream);
                Bar(14, 27, 4, Cream); Bar(12, 28, 4, Pad);
            }
            else if (c.Phase == 2)
            {
                Bar(22, 26, 3, Far); Bar(22, 27, 3, Far);
                Bar(32, 25, 4, Cream); Bar(31, 26, 4, Cream); Bar(30, 27, 4, Pad);
                Bar(18, 25, 3, Cream); Bar(17, 26, 3, Cream); Bar(16, 27, 4, Pad);
            }
            else
            {
                Bar(22, 26, 3, Far); Bar(21, 27, 3, Far); Bar(20, 28, 3, Far);
                Bar(32, 25, 4, Cream); Bar(32, 26, 3, Cream); Bar(31, 27, 4, Pad);
                Bar(18, 25, 3, Cream); Bar(17, 26, 3, Cream); Bar(16, 27, 3, Cream); Bar(15, 28, 3, Cream);
                Bar(14, 29, 4, Pad);
            }
        }
        else
        {
            // Near legs come after the body and overwrite it.
            Print(32, true, false, rearReach, c.Pose == Pose.Land && c.Phase == 0 ? 2 : c.Pose == Pose.Backstep ? stride[(ph + 2) % 4] : 0);
            if (c.Pose is not (Pose.Lift or Pose.Tap or Pose.Catch or Pose.Release or Pose.Hook or Pose.Pull))
            {
                Print(18, false, false, frontReach, c.Pose == Pose.Stalk || c.Pose == Pose.Backstep ? stride[ph] : 0);
            }
            else
            {
                // Paw-using poses draw the near front leg as bars: gather reaches low and far,
                // peekReach hangs straight down, and Tap phase 0 and Catch extend forward.
                bool gather = c.Pose is Pose.Hook or Pose.Pull || c.Pose == Pose.Tap && c.Phase == 1;
                bool peekReach = c.Pose is Pose.Lift or Pose.Release;
                int y = 25 + Math.Min(chestDrop0, 1);
                Bar(18, y, 3, Cream); Bar(17, y + 1, 3, Cream);
                if (gather)
                {
                    Bar(15, y + 1, 4, Cream); Bar(13, y + 2, 4, Cream);
                    Bar(c.Pose == Pose.Pull && ph is 2 or 3 ? 13 : 12, y + 3, 3, Pad);
                }
                else if (peekReach)
                {
                    Bar(17, 27, 3, Cream); Bar(17, 28, 3, Cream); Bar(16, 29, 3, Cream); Bar(16, 30, 3, Pad);
                }
                else
                {
                    Bar(16, 28, 3, Cream); Bar(14, 29, 4, Cream);
                    Bar(c.Pose == Pose.Catch && c.Phase == 1 ? 13 : 12, 30, 4, Pad);
                }
            }
        }
        // Peek phase 1 closes the eyes: eye cells turn cream and a 2-wide lid bar is drawn on the
        // lowest row of each eye, the eyes being split at x 14.
        if (c.Pose == Pose.Peek && c.Phase == 1)
        {
            var eye = cells.Where(p => p.Value == Eye).ToArray();
            foreach (var e in eye) cells[e.Key] = Cream;
            var lidPixels = eye.GroupBy(p => p.Key.X < 14);
            foreach (var group in lidPixels)
            {
                int lx = group.Min(p => p.Key.X), y = group.Max(p => p.Key.Y);
                Bar(lx, y, 2, Eye);
            }
        }
        // Row-major order, each cell becoming a 2×2 patch at doubled coordinates.
        return cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X)
            .Select(p => new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value)).ToArray();

        void Bar(int x, int y, int width, uint ink)
        {
            for (int i = 0; i < width; i++) cells[(x + i, y)] = ink;
        }

        // Draws one leg. For example, a front leg with chestDrop0 0 and up 0 gets a top bar at row
        // 25, shaft rows 26 to 29 and a paw at row 30, with the pad at 31. Rear shafts lean one
        // column until row 29.
        void Print(int root, bool rear, bool far, int offset, int up)
        {
            uint ink = far ? Far : Cream;
            int top = rear ? 25 + hipDrop : 25 + chestDrop0;
            top = Math.Min(top, 28);
            Bar(root, top, rear ? 4 : 3, ink);
            for (int y = top + 1; y < 30 - up; y++)
            {
                int shift = rear && y < 29 ? 1 : Math.Sign(offset);
                Bar(root + shift, y, 3, ink);
            }
            Bar(root + offset, 30 - up, 3, ink); // paw
            Bar(root + offset - 1, 31 - up, 4, far ? Far : Pad);
        }
    }

}
