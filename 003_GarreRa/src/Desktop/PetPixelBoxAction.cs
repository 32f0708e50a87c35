namespace GarreRa.Desktop;

/// <summary>
/// The cardboard box action: the cat looks at the box on the module's top edge, hops in, rests
/// inside with its face over the lip, peeks out, turns, hops back out and turns to face the box
/// again. Every pose lives on a 112-wide stage whose X 0 is the box's left edge and whose Y 0 is
/// the module's top edge; the box itself stands from Y -36 to 2. The box art is a plain flat box
/// (a rim behind the cat, a front panel with a tape strip before it) standing in for box art that
/// is not in the repository.
/// </summary>
internal static class PetPixelBoxAction
{
    internal const int Width = 112;
    private const int Lip = -36;
    private const uint Card = 0xC6B387, Inner = 0x816E53, Outline = 0x514936;

    internal enum Pose { Stand, Crouch, Hop, Enter, Hidden, Rest, Ear, Peek, Look, Glance, Track, Duck, ExitTurn, Land, ReturnTurn }

    /// <summary>
    /// X is the left edge of the cat's 96-wide sprite on the stage and Floor the line its feet
    /// stand on; Right mirrors the sprite to face right, towards the box.
    /// </summary>
    internal readonly record struct Cel(string Name, Pose Pose, int Phase, int Duration, int X, int Floor, bool Right);

    internal static readonly Cel[] Cels = Build();
    internal static int FrameCount => Cels.Length;
    internal static readonly (int Frame, int Duration)[] Sequence =
        Cels.Select((c, i) => (i, c.Duration)).ToArray();

    internal static int IdleStartFrame => Array.FindIndex(Cels, c => c.Pose == Pose.Rest);
    private static int IdleEndFrame => Array.FindLastIndex(Cels, c => c.Pose is Pose.Rest or Pose.Ear);
    internal static int PeekStartFrame => Array.FindIndex(Cels, c => c.Pose == Pose.Peek);
    internal static int PeekEndFrame => Array.FindLastIndex(Cels, c => c.Pose == Pose.Duck);

    /// <summary>The quiet frames inside the box, from the first rest to the last ear flick.</summary>
    internal static bool IsIdleFrame(int frame) => frame >= IdleStartFrame && frame <= IdleEndFrame;

    /// <summary>A peek can start only while the cat rests quietly inside the box.</summary>
    internal static bool CanPeek(int frame) => IsIdleFrame(frame);

    private static readonly Lazy<IReadOnlyList<PetShellGeometry.Patch>>[] Cats =
        Cels.Select(c => new Lazy<IReadOnlyList<PetShellGeometry.Patch>>(() => DrawCat(c))).ToArray();

    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(int frame) =>
        Cats[Math.Clamp(frame, 0, FrameCount - 1)].Value;

    /// <summary>The rim and inner wall, drawn behind the cat. Colours outside 0 to 2 are clamped.</summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Back(int frame, int color) =>
    [
        new(0, Lip, Width, 4, Inner),
        new(0, Lip, Width, 2, Outline),
    ];

    /// <summary>The front panel with its tape strip in the chosen colour, drawn before the cat.</summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Front(int frame, int color) =>
    [
        new(0, Lip + 4, Width, 34, Card),
        new(0, Lip + 4, Width, 2, Outline),
        new(48, Lip + 4, 16, 34, Math.Clamp(color, 0, 2) switch { 1 => 0x7F9290u, 2 => 0xC89264u, _ => 0xA89BA3u }),
    ];

    /// <summary>The box at rest in sprite space (Y 0 at its rim), as the layout places decorations.</summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> RestingBox(int color) =>
        Back(0, color).Concat(Front(0, color)).Select(p => p with { Y = p.Y - Lip }).ToArray();

    /// <summary>The union of every frame's cat and box on the stage, the room the whole action needs.</summary>
    internal static readonly PetDecorationLayout.Box Envelope = Measure();

    private static Cel[] Build()
    {
        var cels = new List<Cel>();
        void Add(string name, Pose pose, int duration, int x, int floor, bool right, int phase = 0) =>
            cels.Add(new(name, pose, phase, duration, x, floor, right));

        Add("看向纸箱", Pose.Stand, 320, -104, 0, true);
        Add("压低蓄力", Pose.Crouch, 180, -104, 0, true);
        Add("起跳", Pose.Hop, 90, -72, -20, true);
        Add("越过箱沿", Pose.Hop, 90, -36, -30, true, 1);
        Add("落进纸箱", Pose.Enter, 140, 8, -16, true);
        Add("缩进箱里", Pose.Hidden, 600, 8, 0, true);
        Add("箱内休息", Pose.Rest, 2400, 8, 0, true);
        Add("一只耳朵动了动", Pose.Ear, 180, 8, 0, true, 1);
        Add("继续休息", Pose.Rest, 2000, 8, 0, true);
        Add("另一只耳朵动了动", Pose.Ear, 180, 8, 0, true, 2);
        Add("安静休息", Pose.Rest, 2200, 8, 0, true);
        Add("慢慢探头", Pose.Peek, 160, 8, 0, true, 3);
        Add("探出箱沿", Pose.Peek, 160, 8, 0, true, 4);
        Add("看看四周", Pose.Look, 420, 8, 0, true, 5);
        Add("眨眼", Pose.Glance, 180, 8, 0, true, 6);
        Add("盯住动静", Pose.Track, 480, 8, 0, true, 7);
        Add("缩回一点", Pose.Duck, 160, 8, 0, true, 8);
        Add("缩回箱里", Pose.Duck, 200, 8, 0, true, 9);
        for (var i = 0; i < 6; i++) Add("在箱里转身", Pose.ExitTurn, 110, 8, -8, false, 5 - i);
        Add("向外起跳", Pose.Hop, 90, -36, -30, false, 1);
        Add("越出箱沿", Pose.Hop, 90, -72, -20, false);
        Add("落地", Pose.Land, 160, -104, 0, false);
        for (var i = 0; i < 6; i++) Add("转回纸箱", Pose.ReturnTurn, 110, -104, 0, true, i);
        Add("站稳", Pose.Stand, 240, -104, 0, true);
        return cels.ToArray();
    }

    private static IReadOnlyList<PetShellGeometry.Patch> DrawCat(Cel c)
    {
        IReadOnlyList<PetShellGeometry.Patch> World(IReadOnlyList<PetShellGeometry.Patch> local) =>
            local.Select(p => p with { X = c.X + (c.Right ? 96 - p.X - p.Width : p.X), Y = c.Floor - 64 + p.Y }).ToArray();
        return c.Pose switch
        {
            Pose.Stand => World(PetIdleSprites.Local(PetIdleLife.Mood.Alert, 0, 0, true)),
            Pose.Crouch or Pose.Land => World(PetIdleSprites.Local(PetIdleLife.Mood.Settling, 2)),
            Pose.Hop or Pose.Enter => World(PetIdleSprites.Local(PetIdleLife.Mood.Rising, c.Phase)),
            Pose.Hidden => [],
            // The box idle sprites are drawn on the stage already, face over the lip.
            Pose.ExitTurn or Pose.ReturnTurn => PetBoxReturnTurn.Cat(c.Phase)
                .Select(p => p with { X = p.X + c.X, Y = p.Y + c.Floor }).ToArray(),
            _ => PetBoxIdleSprites.Cat(c.Phase).Concat(PetBoxIdleSprites.Lip(c.Phase)).ToArray(),
        };
    }

    private static PetDecorationLayout.Box Measure()
    {
        var all = Enumerable.Range(0, FrameCount)
            .SelectMany(f => Cat(f).Concat(Back(f, 0)).Concat(Front(f, 0))).ToArray();
        float left = all.Min(p => p.X), top = all.Min(p => p.Y);
        return new(left, top, all.Max(p => p.X + p.Width) - left, all.Max(p => p.Y + p.Height) - top);
    }
}
