/*
 * Builds a timed scene for the desktop pet in which the cat walks along a beam, drops into a
 * hammock, rests there, then hops back and returns to its perch. The fixed cel list in Build sets
 * the frame order and timing. Each frame's cat and hammock drawings are built lazily on first
 * access and cached. The hammock is split into a back layer and a front layer, each in three
 * colour variants. Idle poses reuse PetIdleSprites and PetBoxReturnTurn sprites, while poses that
 * cross between beam and cloth bend a standing sprite and redraw its legs. Frame and colour
 * indices are clamped, so an out-of-range value selects the nearest valid entry.
 */
namespace GarreRa.Desktop;

internal static class PetPixelHammockAction
{
    internal const int Width = 86;
    internal const int BeamFloor = -8;
    private const uint Cream = 0xF0E6D2, Pad = 0xD0BFA5, Far = 0x81716E;

    /// <summary>
    /// One timed keyframe. Pose picks the drawing routine and Phase picks its variant. X and Floor
    /// place the sprite in scene units, Sag lowers the hammock cloth, and Right mirrors the sprite
    /// horizontally.
    /// </summary>
    internal readonly record struct Cel(
        string Name, string Pose, int Phase, int Duration,
        int X, int Floor, int Sag, bool Right = true);

    /// <summary>
    /// Target point for one leg's foot in scene units; Paw2 halves it into cell units.
    /// </summary>
    private readonly record struct Paw(int X, int Y);

    internal static readonly Cel[] Cels = Build();
    internal static int FrameCount => Cels.Length;
    /// <summary>
    /// Pairs each cel index with its duration in build order, so playback steps through frames in
    /// list order.
    /// </summary>
    internal static readonly (int Frame, int Duration)[] Sequence =
        Cels.Select((c, i) => (i, c.Duration)).ToArray();
    /// <summary>
    /// IsResting counts every frame between the first and last Rest cel, so Rest cels must stay
    /// contiguous in Build. With the current 73 cels that range is 26 through 38, and
    /// ExitStartFrame is 39.
    /// </summary>
    internal static int IdleStartFrame => Array.FindIndex(Cels, c => c.Pose == "Rest");
    internal static int IdleEndFrame => Array.FindLastIndex(Cels, c => c.Pose == "Rest");
    internal static int ExitStartFrame => Array.FindIndex(Cels, c => c.Pose == "Wake");
    internal static bool IsResting(int frame) => frame >= IdleStartFrame && frame <= IdleEndFrame;
    /// <summary>
    /// Cloth height for a frame, 32 plus the cel's Sag; Crossing plants feet on the cloth at this
    /// same 32 + Sag.
    /// </summary>
    internal static int BedSurface(int frame) =>
        32 + Cels[Math.Clamp(frame, 0, FrameCount - 1)].Sag;

    /// <summary>
    /// Each frame's drawing is wrapped in a Lazy and built once on first access; Backs and Fronts
    /// hold three colour variants per frame.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>>[] Cats =
        Cels.Select(c => new Lazy<IReadOnlyList<PetShellGeometry.Patch>>(() => DrawCat(c))).ToArray();
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>>[][] Backs =
        Cels.Select(c => Enumerable.Range(0, 3)
            .Select(color => new Lazy<IReadOnlyList<PetShellGeometry.Patch>>(() => DrawBack(c, color))).ToArray()).ToArray();
    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>>[][] Fronts =
        Cels.Select(c => Enumerable.Range(0, 3)
            .Select(color => new Lazy<IReadOnlyList<PetShellGeometry.Patch>>(() => DrawFront(c, color))).ToArray()).ToArray();

    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Cats[Math.Clamp(frame, 0, FrameCount - 1)].Value;
    internal static IReadOnlyList<PetShellGeometry.Patch> Back(int frame, int color) =>
        Backs[Math.Clamp(frame, 0, FrameCount - 1)][Math.Clamp(color, 0, 2)].Value;
    internal static IReadOnlyList<PetShellGeometry.Patch> Front(int frame, int color) =>
        Fronts[Math.Clamp(frame, 0, FrameCount - 1)][Math.Clamp(color, 0, 2)].Value;

    private static Cel[] Build()
    {
        var result = new List<Cel>();
        void Add(string name, string pose, int phase, int duration, int x, int floor, int sag = 0,
            bool right = true) => result.Add(new(name, pose, phase, duration, x, floor, sag, right));

        // The list index is the frame number, so order matters. The approach walk takes 12 cels in
        // 4-unit steps from -100 to -56, cycling eight walk phases via i % 8.
        Add("木沿停驻", "Perch", 0, 420, -104, -8);
        Add("起身看看", "Stand", 0, 180, -104, -8);
        for (var i = 0; i < 12; i++) Add("走到吊床边", "Walk", i % 8, 95, -100 + i * 4, -8);
        Add("看一眼布面", "Inspect", 0, 150, -56, -8);
        Add("低头确认落点", "Inspect", 1, 160, -56, -8);
        Add("轻收前爪", "Inspect", 2, 120, -56, -8);
        Add("压低收腿", "Fold", 0, 140, -56, -8);

        // Drop through BedSettle carry the cat from the beam floor of -8 down onto the cloth.
        // BedLand deepens Sag to 4 while the cloth takes the weight, then eases it back to 2.
        Add("离开木沿", "Drop", 0, 70, -40, -2);
        Add("短落收腿", "Drop", 1, 65, -22, 10);
        Add("靠近布面", "Drop", 2, 65, -6, 24);
        Add("前爪碰到布面", "BedLand", 0, 90, -4, 32, 4);
        Add("后脚跟进", "BedLand", 1, 120, -4, 36, 4);
        Add("布面轻回弹", "BedLand", 2, 140, -4, 34, 2);
        Add("折好四爪", "BedSettle", 1, 180, -4, 34, 2);
        Add("蜷在吊床里", "BedSettle", 2, 220, -4, 34, 2);

        // Rest reuses a few phases, holding still poses for long durations and using short ones
        // for blinks and twitches; Resting maps each phase to a sprite.
        Add("安静听一会儿", "Rest", 0, 2200, -4, 34, 2);
        Add("慢慢犯困", "Rest", 1, 1700, -4, 34, 2);
        Add("慢眨眼", "Rest", 2, 180, -4, 34, 2);
        Add("下巴放松", "Rest", 1, 1400, -4, 34, 2);
        Add("一只耳朵听见声音", "Rest", 3, 200, -4, 34, 2);
        Add("继续休息", "Rest", 1, 1800, -4, 34, 2);
        Add("尾尖收一下", "Rest", 4, 180, -4, 34, 2);
        Add("保持安静", "Rest", 1, 1600, -4, 34, 2);
        Add("再慢眨一下", "Rest", 2, 180, -4, 34, 2);
        Add("低头打个盹", "Rest", 5, 2600, -4, 34, 2);
        Add("睡意中的耳朵回应", "Rest", 6, 160, -4, 34, 2);
        Add("再歇一会儿", "Rest", 5, 1900, -4, 34, 2);
        Add("睁眼看看", "Rest", 0, 1300, -4, 34, 2);
        Add("醒醒神", "Wake", 0, 180, -4, 34, 2);
        Add("耳朵朝向木沿", "Wake", 1, 180, -4, 34, 2);
        Add("撑起肩部", "Wake", 2, 160, -4, 34, 2);
        Add("在布面站稳", "Wake", 3, 160, -4, 34, 2);
        for (var i = 0; i < 6; i++) Add("在吊床里转向木沿", "InsideTurn", i, 110, -4, 34, 2);
        // From here Right is false, so sprites are not mirrored on the way back. The Hop cels
        // trace an arc from Floor 36 up to -18 and down onto the beam.
        Add("确认左上方落点", "ExitBrace", 0, 180, -4, 34, 2, false);
        Add("后腿蓄力", "ExitBrace", 1, 160, -4, 34, 2, false);
        Add("后脚蹬布面", "Launch", 0, 80, -4, 36, 4, false);
        Add("向左上跃起", "Hop", 0, 65, -18, 18, 2, false);
        Add("收腿向上", "Hop", 1, 65, -36, -2, 0, false);
        Add("越过木沿", "Hop", 2, 70, -56, -18, 2, false);
        Add("前爪准备着陆", "Hop", 3, 70, -72, -14, 0, false);
        Add("前脚先落木沿", "BeamLand", 0, 80, -82, -8, 0, false);
        Add("后脚跟上", "BeamLand", 1, 120, -84, -8, 0, false);
        Add("四脚站稳", "BeamLand", 2, 160, -84, -8, 0, false);
        // The return walk steps from -88 to -104, which is the perch X, and ReturnTurn then
        // restores the default facing.
        for (var i = 0; i < 5; i++) Add("走回原停驻处", "Walk", i, 95, -88 - i * 4, -8, 0, false);
        for (var i = 0; i < 6; i++) Add("小步转回原方向", "ReturnTurn", i, 110, -104, -8);
        Add("放松站稳", "Settle", 0, 160, -104, -8);
        Add("收起四爪", "Settle", 1, 160, -104, -8);
        Add("回到木沿趴好", "Perch", 0, 600, -104, -8);
        return result.ToArray();
    }

    internal static readonly PetDecorationLayout.Box Envelope = new(-96, -68, 182, 110);

    /// <summary>
    /// Rasterises patches onto a grid of 2-unit cells, where a patch covers every cell its area
    /// touches. For example, X 3 with Width 4 gives cells 1 through 3. A later patch overwrites an
    /// earlier one at the same cell.
    /// </summary>
    private static Dictionary<(int X, int Y), uint> Cells(IEnumerable<PetShellGeometry.Patch> patches)
    {
        var result = new Dictionary<(int X, int Y), uint>();
        foreach (var p in patches)
            for (var y = (int)p.Y / 2; y < (p.Y + p.Height) / 2f; y++)
                for (var x = (int)p.X / 2; x < (p.X + p.Width) / 2f; x++)
                    result[(x, y)] = p.Color;
        return result;
    }

    /// <summary>
    /// Moves a locally drawn sprite into scene coordinates, placing local Y 64 on the cel's Floor.
    /// When Right is set, X is mirrored across a 96-unit span, so a patch at local X 0 with Width 4
    /// lands at c.X + 92.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> World(IReadOnlyList<PetShellGeometry.Patch> pixels, Cel c) =>
        pixels.Select(p => p with
        {
            X = c.X + (c.Right ? 96 - p.X - p.Width : p.X),
            Y = c.Floor - 64 + p.Y,
        }).ToArray();

    /// <summary>
    /// Chooses the sprite by Pose. Inspect, Fold, Drop, BedLand, ExitBrace, Launch, Hop, BeamLand
    /// and any other unlisted pose fall through to Crossing. ReturnTurn sprites are offset by X and
    /// Floor directly rather than passed through World, so they are not mirrored here.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> DrawCat(Cel c)
    {
        if (c.Pose == "Perch")
            return World(PetIdleSprites.Local(PetIdleLife.Mood.Awake, 0, 0, false), c);
        if (c.Pose == "Stand")
            return World(PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true), c);
        if (c.Pose == "Walk")
            return World(PetIdleSprites.Local(PetIdleLife.Mood.Walking, c.Phase, 0, false), c);
        if (c.Pose is "Settle" or "BedSettle")
            return World(PetIdleSprites.Local(PetIdleLife.Mood.Settling, c.Phase, 0, false), c);
        if (c.Pose == "ReturnTurn")
            return PetBoxReturnTurn.Cat(c.Phase).Select(p => p with { X = p.X + c.X, Y = p.Y + c.Floor }).ToArray();
        // Plays the return-turn frames backwards, so phase 0 shows frame 5, and cuts the lower
        // body off into the hammock.
        if (c.Pose == "InsideTurn")
            return TuckedInside(PetBoxReturnTurn.Cat(5 - c.Phase).Select(
                p => p with { X = p.X + c.X, Y = p.Y + c.Floor }).ToArray(), c);
        if (c.Pose == "Rest")
            return Resting(c);
        if (c.Pose == "Wake")
        {
            if (c.Phase == 0)
                return World(PetIdleSprites.Local(PetIdleLife.Mood.Drowsy, 0, 0, false), c);
            if (c.Phase == 1)
                return World(PetIdleSprites.Local(PetIdleLife.Mood.Awake, 0, 3, false), c);
            if (c.Phase == 2)
                return World(PetIdleSprites.Local(PetIdleLife.Mood.Rising, 1, 0, false), c);
            return TuckedInside(World(PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true), c), c);
        }
        return Crossing(c);
    }

    /// <summary>
    /// Maps Rest phases onto idle sprites; phase 0 and any unlisted phase fall back to the plain
    /// awake sprite.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> Resting(Cel c)
    {
        IReadOnlyList<PetShellGeometry.Patch> local = c.Phase switch
        {
            1 => PetIdleSprites.Local(PetIdleLife.Mood.Drowsy, 0, 0, false),
            2 => PetIdleSprites.Local(PetIdleLife.Mood.Awake, 0, 1, false),
            3 => PetIdleSprites.Local(PetIdleLife.Mood.Drowsy, 0, 2, false),
            4 => PetIdleSprites.Local(PetIdleLife.Mood.Drowsy, 0, 0, false),
            5 => PetIdleSprites.Local(PetIdleLife.Mood.Asleep, 0, 0, false),
            6 => PetIdleSprites.Local(PetIdleLife.Mood.Asleep, 0, 1, false),
            _ => PetIdleSprites.Local(PetIdleLife.Mood.Awake, 0, 0, false)
        };
        if (c.Phase != 4)
            return World(local, c);
        // Phase 4 edits at cell level: cells at column 41 or more and row 23 or less move one cell
        // left. All of them are removed before any is re-added, so a moved cell is not erased when
        // a neighbour is removed. The grid is then re-emitted as 2x2 patches in row order.
        var cells = Cells(local);
        var tail = cells.Where(p => p.Key.X >= 41 && p.Key.Y <= 23).ToArray();
        foreach (var p in tail)
            cells.Remove(p.Key);
        foreach (var p in tail)
            cells[(p.Key.X - 1, p.Key.Y)] = p.Value;
        return World(cells.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(p =>
            new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value)).ToArray(), c);
    }

    /// <summary>
    /// Keeps only patches above Floor - 12 and replaces the cut-off part with fixed rectangles in
    /// three 4-unit rows ending at Floor. These X positions are absolute and follow neither c.X nor
    /// Right.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> TuckedInside(
        IReadOnlyList<PetShellGeometry.Patch> source, Cel c)
    {
        var pixels = source.Where(p => p.Y < c.Floor - 12).ToList();
        void R(int x, int y, int w, int h, uint color) =>
            pixels.Add(new PetShellGeometry.Patch(x, y, w, h, color));
        R(52, c.Floor - 12, 8, 4, Far);
        R(54, c.Floor - 8, 8, 4, Far);
        R(54, c.Floor - 4, 8, 4, Pad);
        R(28, c.Floor - 12, 8, 4, Cream);
        R(28, c.Floor - 8, 6, 4, Cream);
        R(26, c.Floor - 4, 10, 4, Pad);
        return pixels;
    }

    /// <summary>
    /// Bends a standing sprite for the moves between beam and cloth, then draws four legs
    /// separately so each foot can reach its own target. The work happens on a grid of 2-unit
    /// cells, which is converted to 2x2 patches at the end.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> Crossing(Cel c)
    {
        var local = PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true);
        var body = Cells(local);
        (int Head, int Chest, int Hip) pose = c.Pose switch
        {
            "Inspect" => (c.Phase, c.Phase == 0 ? 0 : 1, 0),
            "Fold" => (3, 3, 1),
            "Drop" => (c.Phase == 1 ? 3 : 2, 1, 0),
            "BedLand" => c.Phase == 0 ? (2, 1, -1) : c.Phase == 1 ? (3, 2, 1) : (2, 1, 0),
            "ExitBrace" => c.Phase == 0 ? (0, 0, 0) : (3, 3, 2),
            "Launch" => (-2, -2, 2),
            "BeamLand" => c.Phase == 0 ? (2, 1, -2) : c.Phase == 1 ? (3, 2, 1) : (0, 0, 0),
            _ => (0, 0, 0)
        };
        // Returns the vertical cell offset for a source column. Columns up to 23 take the head
        // offset, 24 to 30 interpolate from chest to hip, and later columns take the hip offset.
        // Columns 38 and beyond are pinned to 0, or to -1 for Drop and Hop. For Fold (3, 3, 1),
        // column 27 gives 3 + (-6) / 7 = 3 and column 28 gives 3 + (-8) / 7 = 2, because integer
        // division truncates.
        int Shift(int x)
        {
            var raw = x <= 23 ? pose.Head
                : x <= 30 ? pose.Chest + (pose.Hip - pose.Chest) * (x - 24) / 7
                : pose.Hip;
            if (x >= 38 && c.Pose is "Drop" or "Hop")
                return -1;
            if (x >= 38)
                return 0;
            return raw;
        }
        (int X, int Y) Place((int X, int Y) cell) => (
            (c.X + (c.Right ? 94 - cell.X * 2 : cell.X * 2)) / 2,
            c.Floor / 2 + cell.Y - 32 + Shift(cell.X));
        // Place maps a source cell to a scene cell, mirroring across a 94-unit span when Right is
        // set and adding Shift. Bob turns the bent row-24 cell under a column back into scene
        // units, nudged 2 left and 8 down, as a default foot point.
        Paw Bob(int x)
        {
            var p = Place((x, 24));
            return new(p.X * 2 - 2, p.Y * 2 + 8);
        }

        var moved = new Dictionary<(int X, int Y), uint>();
        var targets = new Dictionary<(int X, int Y), (int X, int Y)>();
        // Only body rows 0 to 24 are carried over; the legs come from Paw2 instead.
        foreach (var p in body.Where(p => p.Key.Y < 25))
        {
            var target = Place(p.Key);
            moved[target] = p.Value;
            targets[p.Key] = target;
        }
        // Bending can pull neighbouring cells apart. For each cell and its right and lower
        // neighbours, the gap between their new positions is walked one step at a time and filled
        // with the source cell's colour. TryAdd never overwrites a cell that is already placed.
        foreach (var t in targets)
        {
            foreach (var step in new (int X, int Y)[] { (1, 0), (0, 1) })
            {
                if (!targets.TryGetValue((t.Key.X + step.X, t.Key.Y + step.Y), out var next))
                    continue;
                var at = t.Value;
                while (Math.Max(Math.Abs(at.X - next.X), Math.Abs(at.Y - next.Y)) > 1)
                {
                    at = (at.X + Math.Sign(next.X - at.X), at.Y + Math.Sign(next.Y - at.Y));
                    moved.TryAdd(at, body[t.Key]);
                }
            }
        }

        var frontBase = Bob(18);
        var farBase = Bob(22);
        var beamFront = Bob(32);
        var beamRear = Bob(35);
        // Per-pose foot targets replace the defaults, with planted feet at BeamFloor on the beam
        // or 32 + Sag on the cloth. BedLand and BeamLand keep the default second pair until phase
        // 1, when those feet come down.
        if (c.Pose is "Inspect" or "Fold")
        {
            frontBase = c.Pose == "Inspect" && c.Phase == 2 ? Bob(18) : new Paw(0, BeamFloor);
            farBase = new Paw(-8, BeamFloor);
            beamFront = new Paw(-28, BeamFloor);
            beamRear = new Paw(-36, BeamFloor);
        }
        else if (c.Pose == "BedLand")
        {
            frontBase = new Paw(54, 32 + c.Sag);
            farBase = new Paw(46, 32 + c.Sag);
            if (c.Phase > 0)
            {
                beamFront = new Paw(24, 32 + c.Sag);
                beamRear = new Paw(16, 32 + c.Sag);
            }
        }
        else if (c.Pose == "ExitBrace")
        {
            frontBase = new Paw(18, 32 + c.Sag);
            farBase = new Paw(28, 32 + c.Sag);
            beamFront = new Paw(54, 32 + c.Sag);
            beamRear = new Paw(62, 32 + c.Sag);
        }
        else if (c.Pose == "Launch")
        {
            beamFront = new Paw(54, 32 + c.Sag);
            beamRear = new Paw(62, 32 + c.Sag);
        }
        else if (c.Pose == "Hop" && c.Phase == 3)
        {
            // These targets follow c.X, so the reaching feet travel with the jump.
            frontBase = new Paw(c.X + 28, -14);
            farBase = new Paw(c.X + 36, -16);
        }
        else if (c.Pose == "BeamLand")
        {
            frontBase = new Paw(-54, BeamFloor);
            farBase = new Paw(-46, BeamFloor);
            if (c.Phase > 0)
            {
                beamFront = new Paw(-20, BeamFloor);
                beamRear = new Paw(-12, BeamFloor);
            }
        }

        var pixels = new Dictionary<(int X, int Y), uint>();
        // Writes a horizontal run of cells in one colour, overwriting whatever is there.
        void Rect(int x, int y, int width, uint color)
        {
            for (var i = 0; i < width; i++)
                pixels[(x + i, y)] = color;
        }
        // Bresenham line between cell points that stamps a centred horizontal run of the given
        // width at each step. start is a tuple copy, so advancing it does not touch the caller's
        // value.
        void Line((int X, int Y) start, (int X, int Y) end, int width, uint color)
        {
            var dx = Math.Abs(end.X - start.X);
            var sx = start.X < end.X ? 1 : -1;
            var dy = -Math.Abs(end.Y - start.Y);
            var sy = start.Y < end.Y ? 1 : -1;
            var error = dx + dy;
            while (true)
            {
                Rect(start.X - width / 2, start.Y, width, color);
                if (start == end) break;
                var twice = 2 * error;
                if (twice >= dy) { error += dy; start.X += sx; }
                if (twice <= dx) { error += dx; start.Y += sy; }
            }
        }
        // Draws one leg from the bent row-24 cell under sourceX to the foot target halved into
        // cells. It adds a shoulder block, a width-3 line to a midpoint elbow, a width-2 line to
        // the wrist, and a two-row foot. Rear legs get wider shoulders and an elbow pushed one
        // cell in a direction set by Right. Far legs use Far throughout, while near feet get a Pad
        // sole.
        void Paw2(int sourceX, bool rear, bool far, Paw paw)
        {
            var shoulder = Place((sourceX, 24));
            var wrist = (X: paw.X / 2 + 1, Y: paw.Y / 2 - 1);
            var color = far ? Far : Cream;
            var elbow = ((shoulder.X + wrist.X) / 2 + (rear ? (c.Right ? -1 : 1) : 0),
                (shoulder.Y + wrist.Y) / 2);
            Rect(shoulder.X - 1, shoulder.Y, rear ? 5 : 4, color);
            Rect(shoulder.X - 1, shoulder.Y + 1, rear ? 4 : 3, color);
            Line(shoulder, elbow, 3, color);
            Line(elbow, wrist, 2, color);
            Rect(paw.X / 2, paw.Y / 2 - 2, 3, color);
            Rect(paw.X / 2, paw.Y / 2 - 1, 4, far ? Far : Pad);
        }
        // Call order sets layering: far legs first, then the body over them, then near legs on
        // top.
        Paw2(22, false, true, farBase);
        Paw2(35, true, true, beamRear);
        foreach (var p in moved)
            pixels[p.Key] = p.Value;
        Paw2(18, false, false, frontBase);
        Paw2(32, true, false, beamFront);
        return pixels.OrderBy(p => p.Key.Y).ThenBy(p => p.Key.X).Select(p =>
            new PetShellGeometry.Patch(p.Key.X * 2, p.Key.Y * 2, 2, 2, p.Value)).ToArray();
    }

    /// <summary>
    /// Draws the rear hammock in 2-unit cells scaled up by R. It adds two slanted lines down from
    /// columns 0 and 42, five rows narrowing one cell per side, and a dark 25-cell band. Everything
    /// drops by Sag / 2 cells, so Sag 4 lowers it by 2 cells, or 4 scene units.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> DrawBack(Cel c, int color)
    {
        var pixels = new List<PetShellGeometry.Patch>();
        void R(int x, int y, int w, int h, uint ink) =>
            pixels.Add(new PetShellGeometry.Patch(x * 2, y * 2, w * 2, h * 2, ink));
        void L(int x, int y, int endX, int endY)
        {
            var dx = Math.Abs(endX - x);
            var sx = x < endX ? 1 : -1;
            var dy = -Math.Abs(endY - y);
            var sy = y < endY ? 1 : -1;
            var error = dx + dy;
            while (true)
            {
                R(x, y, 1, 1, 0xC6B387);
                if (x == endX && y == endY) break;
                var twice = 2 * error;
                if (twice >= dy) { error += dy; x += sx; }
                if (twice <= dx) { error += dx; y += sy; }
            }
        }
        // Indices 1 and 2 pick alternate inks and any other value uses the default; Back clamps
        // the index to 0..2 beforehand.
        uint ink = color switch { 1 => 0x7F9290, 2 => 0xC89264, _ => 0xA89BA3 };
        var outward = c.Sag / 2;
        L(0, 0, 4, 13 + outward);
        L(42, 0, 38, 13 + outward);
        for (var i = 0; i < 5; i++)
            R(4 + i, 12 + i + outward, 35 - i * 2, 1, ink);
        R(9, 17 + outward, 25, 2, 0x514936);
        return pixels;
    }

    /// <summary>
    /// Draws the front layer directly in scene units. Its five rows and band cover the same
    /// rectangles as DrawBack's whenever Sag is even, and every Sag in Build is even. The last loop
    /// adds 35 2x2 dots along the top edge at 24 + Sag.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> DrawFront(Cel c, int color)
    {
        var pixels = new List<PetShellGeometry.Patch>();
        uint ink = color switch { 1 => 0x7F9290, 2 => 0xC89264, _ => 0xA89BA3 };
        var inward = c.Sag;
        for (var i = 0; i < 5; i++)
            pixels.Add(new PetShellGeometry.Patch(8 + i * 2, 24 + i * 2 + inward, (35 - i * 2) * 2, 2, ink));
        pixels.Add(new PetShellGeometry.Patch(18, 34 + inward, 50, 4, 0x514936));
        for (var x = 8; x <= 76; x += 2)
            pixels.Add(new PetShellGeometry.Patch(x, 24 + inward, 2, 2, 0xB0B7A3));
        return pixels;
    }
}
