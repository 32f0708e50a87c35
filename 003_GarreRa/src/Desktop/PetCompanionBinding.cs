/*
 * Turns a decoration placed beside a shell module into a cat-interaction plan, and maps that
 * plan's sprite patches into world coordinates. Resolve finds the decoration for a key and slot
 * and picks an Action from its kind and mount. It then tests either a fixed envelope or every
 * frame's patches against the screen surface, other decorations, other modules and content boxes.
 * If a test fails it returns a Hidden plan that carries a reason. Cat, Accessory, Foreground and
 * PostPlayCat take a Plan and a frame, then offset, mirror and drop local sprite patches onto the
 * plan's module, target bounds and floor. Resolve checks poses by calling Cat and Accessory, so
 * the draw mappings and the checks stay in step.
 */
namespace GarreRa.Desktop;

internal static class PetCompanionBinding
{
    /// <summary>
    /// Hidden is the only value that makes a plan invisible. Lower is the only value drawn with the
    /// lower pose and offsets; every other value counts as Upper.
    /// </summary>
    internal enum Action { Hidden, Look, Upper, Lower, Bell, Mouse, Yarn, Box, Sisal, Hammock }
    /// <summary>
    /// Module is the module the cat stands on and Target is the decoration it plays with. Floor is
    /// the y that most mappings add to local patch y; the hammock mapping uses the target's top
    /// instead. Seam records whether Resolve found a seam shared with a neighbouring module.
    /// </summary>
    internal record Plan(Action Action, string Reason,
        PetShellGeometry.Module Module, PetDecorationLayout.Resolved Target,
        float Floor, bool Seam)
    {
        internal bool Visible => Action is not Action.Hidden;
        internal bool Upper => Action is not Action.Lower;
        /// <summary>
        /// The null-conditional access makes Right false when a suppressed plan carries no target.
        /// </summary>
        internal bool Right => Target?.Choice.Slot == PetDecorationLayout.Slot.Right;
        /// <summary>
        /// The three reverse flags are set only by Resolve's mirror retries. Each one flips its
        /// sprite inside a fixed local span.
        /// </summary>
        internal bool YarnReverse { get; init; }
        internal bool BoxReverse { get; init; }
        internal bool HammockReverse { get; init; }
    }
    /// <summary>
    /// Returns the cat's world patches for one frame. The action picks both the sprite source and
    /// the mapping, and Resolve relies on these exact mappings when it checks support and
    /// clearance.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Cat(Plan plan, int frame)
    {
        // Hidden plans draw no cat, so Target and Module are never touched for them.
        if (!plan.Visible) return [];
        if (plan.Action == Action.Hammock)
            return HammockWorld(plan, PetPixelHammockAction.Cat(frame));
        if (plan.Action == Action.Sisal)
            return PetPixelSisalAction.Cat(frame).Select(p =>
            {
                // For WrapRight the sprite is mirrored to grow leftward from the target's left
                // edge; otherwise it starts at the target's right edge. With Bounds X=100, W=20
                // and a patch X=0, Width=8: WrapRight gives 100-0-8=92, so the patch's right edge
                // touches 100; any other slot gives 120. Resolve's attach test uses these same
                // edges.
                p.X = plan.Target.Choice.Slot == PetDecorationLayout.Slot.WrapRight
                    ? plan.Target.Bounds.X - p.X - p.Width
                    : plan.Target.Bounds.X + plan.Target.Bounds.W + p.X;
                p.Y = plan.Floor + p.Y;
                return p;
            }).ToArray();
        if (plan.Action == Action.Box) return BoxWorld(plan, PetPixelBoxAction.Cat(frame));
        if (plan.Action == Action.Yarn)
            return PetPixelYarnAction.Cat(frame).Select(p =>
            {
                // Reverse mirrors the patch inside a 28-wide span. A patch at X=4 with Width=6
                // lands at local 18 instead of 4 before the target's X is added.
                p.X = plan.Target.Bounds.X + (plan.YarnReverse ? 28f - p.X - p.Width : p.X);
                p.Y = plan.Floor + p.Y;
                return p;
            }).ToArray();
        if (plan.Action == Action.Mouse)
            return PetPixelMouseAction.Cat(frame).Select(p =>
            {
                // The mouse pose is always mirrored, about target X plus 24. With Bounds.X=200,
                // p.X=10 and Width=8, x = 200-72+96-10-8 = 206.
                p.X = plan.Target.Bounds.X - 72 + 96 - p.X - p.Width;
                p.Y = plan.Floor - 52 + p.Y;
                return p;
            }).ToArray();
        // The `is 0 or 12` pattern binds to frame before the &&. So Look shows pose 0 on frames 0
        // and 12 and pose 1 on every other frame, while other actions use the frame number
        // directly.
        int index = plan.Action == Action.Look && frame is 0 or 12 ? 0
            : plan.Action == Action.Look ? 1 : frame;
        // Frame indices of 13 and up only occur when Resolve walks the follow-up frames for Upper
        // and Lower. They switch to the follow-up sprites, which take the upper/lower flag
        // themselves.
        return (plan.Action == Action.Bell
            ? PetPixelBellAction.Cat(index)
            : index >= 13
                ? PetFeatherFollowup.Cat(index, plan.Upper)
                : plan.Upper ? PetPixelUpperAction.Cat(index) : PetPixelAction.Cat(index))
            .Select(p =>
            {
                // The shift is -36 for upper poses and -28 for lower ones. On the right slot, x is
                // measured inward from the module's right edge. With Module X=0, Width=200,
                // p.X=40, Width=10 and an upper pose, x=4, so Right gives 200-4-10=186 and left
                // gives 4.
                var x = p.X + (plan.Upper ? -36 : -28);
                p.X = plan.Right ? plan.Module.X + plan.Module.Width - x - p.Width : plan.Module.X + x;
                // Upper poses sit 50 above the floor and lower poses 60 above it, before the local
                // patch y is added.
                p.Y = plan.Floor + (plan.Upper ? -50 : -60) + p.Y;
                return p;
            }).ToArray();
    }
    internal static IReadOnlyList<PetShellGeometry.Patch> Feather(Plan plan, int frame) =>
        Accessory(plan, frame);
    /// <summary>
    /// Only Yarn has a post-play pose. It uses the same 28-span mirroring as Cat's yarn branch,
    /// which is why Resolve folds its envelope into the yarn clearance box.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> PostPlayCat(Plan plan, int frame) =>
        !plan.Visible || plan.Action != Action.Yarn
            ? Array.Empty<PetShellGeometry.Patch>()
            : PetPostPlaySprites.Cat(frame).Select(p =>
            {
                p.X = plan.Target.Bounds.X + (plan.YarnReverse ? 28f - p.X - p.Width : p.X);
                p.Y = plan.Floor + p.Y;
                return p;
            }).ToArray();
    /// <summary>
    /// Box sprites mirror inside a 112-wide span and are dropped onto the floor.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> BoxWorld(
        Plan plan, IReadOnlyList<PetShellGeometry.Patch> pixels) =>
        pixels.Select(p =>
        {
            p.X = plan.Target.Bounds.X + (plan.BoxReverse ? 112f - p.X - p.Width : p.X);
            p.Y = plan.Floor + p.Y;
            return p;
        }).ToArray();
    /// <summary>
    /// Hammock patches hang from the target's top edge, not from Floor. Resolve still requires the
    /// first and last cat poses to bottom out exactly on the floor.
    /// </summary>
    private static IReadOnlyList<PetShellGeometry.Patch> HammockWorld(
        Plan plan, IReadOnlyList<PetShellGeometry.Patch> pixels) =>
        pixels.Select(p =>
        {
            p.X = plan.Target.Bounds.X + (plan.HammockReverse ? 86f - p.X - p.Width : p.X);
            p.Y = plan.Target.Bounds.Y + p.Y;
            return p;
        }).ToArray();
    /// <summary>
    /// The hammock and box front layers are drawn here, over the cat. Accessory supplies their back
    /// layers, so the cat appears between the two layers.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Foreground(Plan plan, int frame) =>
        plan.Visible && plan.Action == Action.Hammock
            ? HammockWorld(plan, PetPixelHammockAction.Front(frame, plan.Target.Choice.Color))
            : plan.Visible && plan.Action == Action.Box
                ? BoxWorld(plan, PetPixelBoxAction.Front(frame, plan.Target.Choice.Color))
                : Array.Empty<PetShellGeometry.Patch>();
    /// <summary>
    /// Returns the decoration's own patches for the frame. Its mapping depends on the action, the
    /// same way Cat's does.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> Accessory(Plan plan, int frame)
    {
        var target = plan.Target;
        // A plan suppressed because no decoration was found has a null target, and nothing is
        // drawn for it.
        if (target is null) return [];
        // For these actions the decoration stays as laid out, so its resolved pixels are returned
        // untouched.
        if (plan.Action is Action.Hidden or Action.Look or Action.Sisal)
            return target.Pixels;
        if (plan.Action == Action.Hammock)
            return HammockWorld(plan,
                PetPixelHammockAction.Back(frame, target.Choice.Color));
        if (plan.Action == Action.Box)
            return BoxWorld(plan, PetPixelBoxAction.Back(frame, target.Choice.Color));
        if (plan.Action == Action.Yarn)
            return PetPixelYarnAction.Ball(frame, target.Choice.Color).Select(p =>
            {
                p.X = target.Bounds.X + (plan.YarnReverse ? 28f - p.X - p.Width : p.X);
                p.Y = p.Y + plan.Floor;
                return p;
            }).ToArray();
        // The mouse toy is placed from the target's top-left without mirroring, while the cat's
        // mouse pose is mirrored.
        if (plan.Action == Action.Mouse)
            return PetPixelMouseAction.Mouse(frame, target.Choice.Color).Select(p =>
            {
                p.X = p.X + target.Bounds.X;
                p.Y = p.Y + target.Bounds.Y;
                return p;
            }).ToArray();
        // Bell, Upper and Lower animate the mounted decoration. On the right slot it is mirrored
        // inside the target's own width.
        return PetDecorationLayout.MountedDecoration(target.Choice, frame)
            .Select(p =>
            {
                p.X = plan.Right ? target.Bounds.X + target.Bounds.W - p.X - p.Width : target.Bounds.X + p.X;
                p.Y = target.Bounds.Y + p.Y;
                return p;
            }).ToArray();
    }
    /// <summary>
    /// Tests a box against every decoration except the target. A decoration with no pixels is
    /// stowed and never blocks.
    /// </summary>
    private static bool DecorationBlocks(PetDecorationLayout.Box box,
        PetDecorationLayout.Resolved target,
        IReadOnlyList<PetDecorationLayout.Resolved> decorations)
    {
        for (var i = 0; i < decorations.Count; i++)
        {
            var other = decorations[i];
            if (other != target && other.Pixels.Count > 0 && box.Intersects(other.Bounds)) return true;
        }
        return false;
    }
    /// <summary>
    /// The module named by key is the cat's own module, so it is excluded by key.
    /// </summary>
    private static bool ModuleBlocks(PetDecorationLayout.Box box, string key,
        IReadOnlyList<PetShellGeometry.Module> modules)
    {
        for (var i = 0; i < modules.Count; i++)
        {
            var other = modules[i];
            if (other.Key != key &&
                box.Intersects(new PetDecorationLayout.Box(other.X, other.Y, other.Width, other.Height)))
                return true;
        }
        return false;
    }
    /// <summary>
    /// A null content list means nothing on screen can block.
    /// </summary>
    private static bool ContentBlocks(PetDecorationLayout.Box box,
        IReadOnlyList<PetDecorationLayout.Box>? content)
    {
        if (content is not null)
            for (var i = 0; i < content.Count; i++)
                if (box.Intersects(content[i])) return true;
        return false;
    }
    /// <summary>
    /// Clearance test for a precomputed envelope. The box must be finite, non-empty and within
    /// ±1,000,000 before it is expanded and tested.
    /// </summary>
    private static bool ClearEnvelope(PetDecorationLayout.Box box,
        PetDecorationLayout.Resolved target, string key,
        IReadOnlyList<PetDecorationLayout.Resolved> decorations,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box surface,
        IReadOnlyList<PetDecorationLayout.Box>? content)
    {
        // Adding all four fields first makes a single IsFinite call catch a NaN or infinity in any
        // one of them.
        if (!float.IsFinite(box.X + box.Y + box.W + box.H) || box.W <= 0 || box.H <= 0 ||
            MathF.Abs(box.X) > 1_000_000 || MathF.Abs(box.Y) > 1_000_000 ||
            box.W > 1_000_000 || box.H > 1_000_000)
            return false;
        // Adds a 2-unit margin on every side, so (10,10,20,20) is tested as (8,8,24,24).
        var guarded = new PetDecorationLayout.Box(box.X - 2, box.Y - 2, box.W + 4, box.H + 4);
        return surface.Contains(guarded) &&
            !DecorationBlocks(guarded, target, decorations) &&
            !ModuleBlocks(guarded, key, modules) &&
            !ContentBlocks(guarded, content);
    }
    /// <summary>
    /// Fallback per-patch test for hammock layers. It uses HammockWorld's placement with no margin,
    /// and the first failing patch ends the test.
    /// </summary>
    private static bool HammockPixelsClear(Plan plan,
        IReadOnlyList<PetShellGeometry.Patch> pixels, string key,
        IReadOnlyList<PetDecorationLayout.Resolved> decorations,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box surface,
        IReadOnlyList<PetDecorationLayout.Box>? content)
    {
        var target = plan.Target;
        for (var i = 0; i < pixels.Count; i++)
        {
            var p = pixels[i];
            var box = new PetDecorationLayout.Box(
                target.Bounds.X + (plan.HammockReverse ? 86f - p.X - p.Width : p.X),
                target.Bounds.Y + p.Y, p.Width, p.Height);
            if (!surface.Contains(box) || DecorationBlocks(box, target, decorations) ||
                ModuleBlocks(box, key, modules) || ContentBlocks(box, content))
                return false;
        }
        return true;
    }
    /// <summary>
    /// Fixed local boxes for the fast clearance path. Cat is mapped like a cat pose, Side is placed
    /// against the target bounds, and Accessory is used only for the mouse's horizontal limits.
    /// Every other action gets zero boxes and FiniteMotionClear rejects it.
    /// </summary>
    internal static (PetDecorationLayout.Box Cat, PetDecorationLayout.Box Side,
        PetDecorationLayout.Box Accessory) FiniteProofEnvelopes(Action action) =>
        action switch
        {
            Action.Mouse => (new(10, 10, 78, 42), new(0, 0, 50, 16), new(16, 46, 60, 6)),
            Action.Bell => (new(10, 10, 78, 62), new(-6, 0, 40, 38), default),
            Action.Upper => (new(6, 10, 82, 60), new(-12, 0, 46, 36), default),
            Action.Lower => (new(6, 10, 82, 50), new(-22, 0, 56, 64), default),
            _ => default,
        };
    /// <summary>
    /// A narrower box for the lower part of the Upper and Bell poses. FiniteMotionClear checks it
    /// separately and then cuts the main cat box to height 40.
    /// </summary>
    internal static PetDecorationLayout.Box FiniteLowerCatEnvelope(Action action) =>
        action == Action.Upper ? new(6, 50, 36, 20) :
        action == Action.Bell ? new(14, 50, 28, 22) : default;
    /// <summary>
    /// Maps a local box the way Cat maps a patch for Mouse and for the Upper/Lower family. Keep it
    /// in step with Cat's offsets.
    /// </summary>
    private static PetDecorationLayout.Box CatEnvelopeWorld(Plan plan,
        PetDecorationLayout.Box local)
    {
        if (plan.Action == Action.Mouse)
            return new(plan.Target.Bounds.X - 72f + 96f - local.X - local.W,
                plan.Floor - 52 + local.Y, local.W, local.H);
        var x = local.X + (plan.Upper ? -36 : -28);
        return new(plan.Right
            ? plan.Module.X + plan.Module.Width - x - local.W
            : plan.Module.X + x,
            plan.Floor + (plan.Upper ? -50 : -60) + local.Y, local.W, local.H);
    }
    /// <summary>
    /// Fast path for Resolve. True lets the plan through with no per-frame checks; false only sends
    /// Resolve on to the frame-by-frame checks.
    /// </summary>
    private static bool FiniteMotionClear(Plan plan, string key,
        IReadOnlyList<PetDecorationLayout.Resolved> decorations,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box surface,
        IReadOnlyList<PetDecorationLayout.Box>? content)
    {
        if (plan.Action is not (Action.Mouse or Action.Bell or Action.Upper or Action.Lower))
            return false;
        var target = plan.Target;
        var proof = FiniteProofEnvelopes(plan.Action);
        var catLocal = proof.Cat;
        if (plan.Action == Action.Mouse)
        {
            // The accessory's x range uses Cat's mouse mirroring and must stay 6 inside the
            // module's edges. With Bounds.X=200 the range is 200+24-16-60=148 to 200+24-16=208.
            var left = target.Bounds.X - 72 + 96 - proof.Accessory.X - proof.Accessory.W;
            var right = target.Bounds.X - 72 + 96 - proof.Accessory.X;
            if (!float.IsFinite(left + right) ||
                left < plan.Module.X + 6 || right > plan.Module.X + plan.Module.Width - 6)
                return false;
        }
        if (plan.Action is Action.Upper or Action.Bell)
        {
            if (!ClearEnvelope(CatEnvelopeWorld(plan, FiniteLowerCatEnvelope(plan.Action)),
                target, key, decorations, modules, surface, content))
                return false;
            // Upper goes from (6,10,82,60) to (6,10,82,40), and its lower 20 units are covered by
            // the narrower (6,50,36,20) box checked just above.
            catLocal = catLocal with { H = 40 };
        }
        var catEnvelope = CatEnvelopeWorld(plan, catLocal);
        var sidePose = proof.Side;
        // The side box is mirrored inside the target bounds on the right slot, except for Mouse.
        var sideX = plan.Action == Action.Mouse || !plan.Right
            ? target.Bounds.X + sidePose.X
            : target.Bounds.X + target.Bounds.W - sidePose.X - sidePose.W;
        var sideEnvelope = new PetDecorationLayout.Box(sideX,
            target.Bounds.Y + sidePose.Y, sidePose.W, sidePose.H);
        return ClearEnvelope(catEnvelope, target, key, decorations, modules, surface, content) &&
            ClearEnvelope(sideEnvelope, target, key, decorations, modules, surface, content);
    }
    /// <summary>
    /// Holds a pass result for each category. The default value is all false, which forces every
    /// per-patch check.
    /// </summary>
    private readonly record struct PixelProofHints(bool ScreenClear,
        bool DecorationsClear, bool ModulesClear, bool ContentClear)
    {
        internal bool AllClear =>
            ScreenClear && DecorationsClear && ModulesClear && ContentClear;
    }
    /// <summary>
    /// Checks the margined bounding box of all patches once per category. A category that passes
    /// for the whole box also passes for each patch, so Resolve can skip that category's per-patch
    /// loop.
    /// </summary>
    private static PixelProofHints ProofHints(
        IReadOnlyList<PetShellGeometry.Patch> pixels, PetDecorationLayout.Resolved target,
        string key, IReadOnlyList<PetDecorationLayout.Resolved> decorations,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box surface,
        IReadOnlyList<PetDecorationLayout.Box>? content)
    {
        // An empty patch list has nothing to block, so every category passes.
        if (pixels.Count == 0) return new(true, true, true, true);
        var left = float.PositiveInfinity;
        var top = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var bottom = float.NegativeInfinity;
        for (var i = 0; i < pixels.Count; i++)
        {
            var pixel = pixels[i];
            // A single empty or non-finite patch makes the bounding box meaningless, so all
            // categories fall back to per-patch checks.
            if (pixel.Width <= 0 || pixel.Height <= 0 ||
                !float.IsFinite(pixel.X + pixel.Y + pixel.Width + pixel.Height))
                return default;
            left = MathF.Min(left, pixel.X);
            top = MathF.Min(top, pixel.Y);
            right = MathF.Max(right, pixel.X + pixel.Width);
            bottom = MathF.Max(bottom, pixel.Y + pixel.Height);
        }
        var bounds = new PetDecorationLayout.Box(left, top, right - left, bottom - top);
        if (!float.IsFinite(bounds.X + bounds.Y + bounds.W + bounds.H) ||
            bounds.W <= 0 || bounds.H <= 0 ||
            MathF.Abs(bounds.X) > 1_000_000 || MathF.Abs(bounds.Y) > 1_000_000 ||
            bounds.W > 1_000_000 || bounds.H > 1_000_000)
            return default;
        var guarded = new PetDecorationLayout.Box(bounds.X - 2, bounds.Y - 2,
            bounds.W + 4, bounds.H + 4);
        return new(surface.Contains(guarded),
            !DecorationBlocks(guarded, target, decorations),
            !ModuleBlocks(guarded, key, modules),
            !ContentBlocks(guarded, content));
    }
    /// <summary>
    /// Builds the plan for one module key and slot. The decoration kind picks a branch, each branch
    /// returns the first variant that passes its checks, and any failure returns a Hidden plan
    /// whose reason names the cause.
    /// </summary>
    internal static Plan Resolve(string key, PetDecorationLayout.Slot slot,
        IReadOnlyList<PetShellGeometry.Module> modules,
        IReadOnlyList<PetDecorationLayout.Resolved> decorations,
        PetDecorationLayout.Box surface,
        IReadOnlyList<PetDecorationLayout.Box>? content = null)
    {
        var module = modules.FirstOrDefault(m => m.Key == key);
        // Takes the first decoration on this module and slot whose kind is one the cat can
        // interact with.
        var target = decorations.FirstOrDefault(d =>
            d.Choice.Module == key && d.Choice.Slot == slot &&
            d.Choice.Kind is PetDecorationLayout.Kind.Feather
                or PetDecorationLayout.Kind.Bell or PetDecorationLayout.Kind.Mouse
                or PetDecorationLayout.Kind.Yarn or PetDecorationLayout.Kind.Box
                or PetDecorationLayout.Kind.Sisal or PetDecorationLayout.Kind.Hammock);
        // Suppressed plans keep the module and target, so Accessory still draws the decoration's
        // static pixels.
        Plan Suppress(string why) =>
            new(Action.Hidden, why, module, target, 0, false);
        if (target is null)
            return Suppress("请选择已放置的纸箱、毛线球、布老鼠、羽毛、铃铛、麻绳包柱或吊床");
        if (target.Pixels.Count == 0) return Suppress("挂件已收纳，暂停互动");
        // A hammock is used only in the Bottom slot. Other slots suppress the action but keep the
        // configuration.
        if (target.Choice.Kind == PetDecorationLayout.Kind.Hammock)
        {
            if (slot != PetDecorationLayout.Slot.Bottom)
                return Suppress("吊床位置不适合休息，配置保留");
            var floor = PetShellGeometry.StandingFloor(module, modules, false);
            // Tries the unmirrored layout first, then the mirrored one, and keeps the first that
            // passes.
            foreach (var reverse in new[] { false, true })
            {
                var hammock = new Plan(Action.Hammock,
                    "下沿吊床 · 进入、清醒休息，再回到木沿",
                    module, target, floor, false)
                { HammockReverse = reverse };
                var envelope = PetPixelHammockAction.Envelope;
                var x = target.Bounds.X + (reverse
                    ? 86f - envelope.X - envelope.W : envelope.X);
                // When the margined hammock envelope is clear, only the support rule on the first
                // and last frames remains to check.
                if (ClearEnvelope(new(x, target.Bounds.Y + envelope.Y,
                        envelope.W, envelope.H), target, key,
                        decorations, modules, surface, content))
                {
                    var supported = true;
                    foreach (var frame in new[] { 0, PetPixelHammockAction.FrameCount - 1 })
                    {
                        var pose = Cat(hammock, frame);
                        // The support rule needs at least one patch bottom exactly on the floor
                        // and none below it. Patches within 2 of the floor must also stay 4 inside
                        // the module. With module X=0, Width=200, a near-floor patch at x=194 with
                        // width 4 reaches 198 > 196 and fails.
                        if (pose.Count == 0 || !pose.Any(p => p.Y + p.Height == floor) ||
                            pose.Any(p => p.Y + p.Height > floor) ||
                            pose.Where(p => p.Y + p.Height >= floor - 2)
                                .Any(p => p.X < module.X + 4 ||
                                    p.X + p.Width > module.X + module.Width - 4))
                        { supported = false; break; }
                    }
                    if (supported) return hammock;
                }
                else
                {
                    // If the envelope is blocked, every frame's cat, back and front layers are
                    // tested patch by patch without a margin. The support rule still applies only
                    // to the first and last frames.
                    var pixelsClear = true;
                    for (var frame = 0; frame < PetPixelHammockAction.FrameCount && pixelsClear; frame++)
                    {
                        if (frame == 0 || frame == PetPixelHammockAction.FrameCount - 1)
                        {
                            var pose = Cat(hammock, frame);
                            if (pose.Count == 0 || !pose.Any(p => p.Y + p.Height == floor) ||
                                pose.Any(p => p.Y + p.Height > floor) ||
                                pose.Where(p => p.Y + p.Height >= floor - 2)
                                    .Any(p => p.X < module.X + 4 ||
                                        p.X + p.Width > module.X + module.Width - 4))
                            { pixelsClear = false; break; }
                        }
                        if (!HammockPixelsClear(hammock,
                                PetPixelHammockAction.Cat(frame),
                                key, decorations, modules, surface, content) ||
                            !HammockPixelsClear(hammock,
                                PetPixelHammockAction.Back(frame,
                                    target.Choice.Color),
                                key, decorations, modules, surface, content) ||
                            !HammockPixelsClear(hammock,
                                PetPixelHammockAction.Front(frame,
                                    target.Choice.Color),
                                key, decorations, modules, surface, content))
                        { pixelsClear = false; }
                    }
                    if (pixelsClear) return hammock;
                }
            }
            return Suppress("吊床互动空间不足，暂停互动；吊床配置保留");
        }
        if (target.Choice.Kind == PetDecorationLayout.Kind.Sisal)
        {
            if (slot is not (PetDecorationLayout.Slot.WrapLeft or PetDecorationLayout.Slot.WrapRight))
                return Suppress("麻绳位置不适合磨爪，配置保留");
            var floor = PetShellGeometry.StandingFloor(module, modules, false);
            // The reach band from floor-62 to floor-46 must overlap the target's vertical span.
            // With Bounds.Y=100, H=30 and floor 170, the band 108..124 overlaps and passes; floor
            // 200 gives 138..154, which starts below 130 and is suppressed.
            if (floor - 62 < target.Bounds.Y || floor - 46 > target.Bounds.Y + target.Bounds.H)
                return Suppress("当前位置够不到麻绳，暂停磨爪；配置保留");
            // True when this module is the upper side of some seam; it is passed as the plan's
            // Seam.
            var right = PetShellGeometry.Seams(modules).Any(s => s.Upper.Key == key);
            var sisal = new Plan(Action.Sisal, "下沿落脚 · 伸背磨爪，再安静停驻",
                module, target, floor, right);
            // Every sisal frame must pass. The first failure suppresses the action with a reason
            // specific to its cause.
            for (var frame = 0; frame < PetPixelSisalAction.FrameCount; frame++)
            {
                var pixels = Cat(sisal, frame);
                if (pixels.Count == 0 || !pixels.Any(p => p.Y + p.Height == floor) ||
                    pixels.Any(p => p.Y + p.Height > floor) ||
                    pixels.Where(p => p.Y + p.Height >= floor - 2)
                        .Any(p => p.X < module.X + 4 ||
                            p.X + p.Width > module.X + module.Width - 4))
                    return Suppress("下沿落脚空间不足，暂停磨爪");
                foreach (var p in pixels)
                {
                    // Patches that exactly touch the target edge, using the same edges Cat's sisal
                    // mapping produces, must fall within the target's vertical span.
                    var attach = slot == PetDecorationLayout.Slot.WrapRight
                        ? p.X + p.Width == target.Bounds.X
                        : p.X == target.Bounds.X + target.Bounds.W;
                    if (attach && (p.Y < target.Bounds.Y ||
                        p.Y + p.Height > target.Bounds.Y + target.Bounds.H))
                        return Suppress("当前位置够不到麻绳，暂停磨爪；配置保留");
                    // Each patch is tested alone, with no 2-unit margin.
                    var box = new PetDecorationLayout.Box(p.X, p.Y, p.Width, p.Height);
                    if (!surface.Contains(box)) return Suppress("动作空间不足：屏幕贴边");
                    if (DecorationBlocks(box, target, decorations))
                        return Suppress("动作空间不足：其他装饰");
                    if (ModuleBlocks(box, key, modules))
                        return Suppress("动作空间不足：相邻模块");
                    if (ContentBlocks(box, content))
                        return Suppress("落脚区域有内容，暂停互动");
                }
            }
            return sisal;
        }
        if (target.Choice.Kind == PetDecorationLayout.Kind.Box)
        {
            var proof = PetPixelBoxAction.Envelope;
            foreach (var reverse in new[] { false, true })
            {
                // The box envelope is anchored at module.Y, which is also the Floor given to the
                // plan. It is mirrored inside 112 like BoxWorld.
                var x = target.Bounds.X + (reverse
                    ? 112f - proof.X - proof.W : proof.X);
                var box = new PetDecorationLayout.Box(x, module.Y + proof.Y,
                    proof.W, proof.H);
                // Besides the usual clearance, the envelope must stay 4 inside the module's left
                // and right edges.
                if (box.X >= module.X + 4 && box.X + box.W <= module.X + module.Width - 4 &&
                    surface.Contains(box) && !DecorationBlocks(box, target, decorations) &&
                    !ModuleBlocks(box, key, modules) && !ContentBlocks(box, content))
                    return new Plan(Action.Box, "木沿纸箱 · 靠近、藏好，再探头",
                        module, target, module.Y, false)
                    {
                        BoxReverse = reverse
                    };
            }
            return Suppress("纸箱互动空间不足，暂停互动；纸箱配置保留");
        }
        if (target.Choice.Kind == PetDecorationLayout.Kind.Yarn)
        {
            // Both envelopes must be set; reading Value on an empty nullable throws.
            var catProof = PetPixelYarnAction.Envelope!.Value;
            var follow = PetPostPlaySprites.Envelope!.Value;
            var left = MathF.Min(catProof.X, follow.X);
            var top = MathF.Min(catProof.Y, follow.Y);
            // The union covers the play pose and the post-play pose. Cat (0,-20,20,20) and
            // post-play (-4,-10,30,10) give (-4,-20,30,20).
            var combined = new PetDecorationLayout.Box(
                left, top,
                MathF.Max(catProof.X + catProof.W, follow.X + follow.W) - left,
                MathF.Max(catProof.Y + catProof.H, follow.Y + follow.H) - top);
            foreach (var reverse in new[] { false, true })
            {
                // Mirrored inside 28, matching the yarn mappings in Cat, PostPlayCat and
                // Accessory.
                var x = target.Bounds.X + (reverse
                    ? 28f - combined.X - combined.W : combined.X);
                var proof = new PetDecorationLayout.Box(x,
                    module.Y + combined.Y, combined.W, combined.H);
                if (proof.X >= module.X + 4 &&
                    proof.X + proof.W <= module.X + module.Width - 4 &&
                    surface.Contains(proof) &&
                    !DecorationBlocks(proof, target, decorations) &&
                    !ModuleBlocks(proof, key, modules) &&
                    !ContentBlocks(proof, content))
                    return new Plan(Action.Yarn, "木沿逗球 · 试探、短扑、勾回，再整理爪子",
                        module, target, module.Y, false)
                    {
                        YarnReverse = reverse
                    };
            }
            return Suppress("追球路径不足，暂停互动；玩具配置保留");
        }
        if (target.Choice.Kind == PetDecorationLayout.Kind.Mouse)
        {
            var mouse = new Plan(Action.Mouse, "上沿落脚 · 嗅闻后鼻尖轻顶",
                module, target, module.Y, false);
            if (FiniteMotionClear(mouse, key, decorations, modules, surface, content))
                return mouse;
            // If the fast path fails, frames 0 to 12 are checked one by one.
            for (var i = 0; i < 13; i++)
            {
                var pixels = Cat(mouse, i);
                // Cat patches at or below 6 above the ledge must stay 4 inside the module's edges.
                if (pixels.Where(p => p.Y >= module.Y - 6).Any(p => p.X < module.X + 4 ||
                    p.X + p.Width > module.X + module.Width - 4))
                    return Suppress("上沿落脚空间不足，暂停互动");
                var accessory = Accessory(mouse, i);
                // Scope 0 checks the cat and scope 1 the toy. Categories that ProofHints clears
                // for the whole scope skip their per-patch tests.
                for (var scope = 0; scope < 2; scope++)
                {
                    var scopePixels = scope == 0 ? pixels : accessory;
                    var clear = ProofHints(scopePixels, target, key, decorations, modules, surface, content);
                    if (clear.AllClear) continue;
                    foreach (var p in scopePixels)
                {
                    var box = new PetDecorationLayout.Box(p.X, p.Y, p.Width, p.Height);
                    if (!clear.ScreenClear && !surface.Contains(box))
                        return Suppress("动作空间不足：屏幕贴边");
                    if (!clear.DecorationsClear && DecorationBlocks(box, target, decorations))
                        return Suppress("动作空间不足：其他装饰");
                    if (!clear.ModulesClear)
                    foreach (var other in modules)
                    {
                        if (other.Key == key) continue;
                        if (box.Intersects(new PetDecorationLayout.Box(other.X, other.Y,
                            other.Width, other.Height)))
                        {
                            return Suppress("动作空间不足：相邻模块");
                        }
                    }
                    if (!clear.ContentClear && ContentBlocks(box, content))
                        return Suppress("落脚区域有内容，暂停互动");
                }
            }
            }
            return mouse;
        }
        // Bell acts only when upper-mounted. Otherwise the mount decides, so a bell or feather on
        // the lower mount becomes Lower, and any other mount becomes Look.
        var action = target.Choice.Kind == PetDecorationLayout.Kind.Bell
            && target.Choice.Mount == PetDecorationLayout.Mount.Upper
            ? Action.Bell
            : target.Choice.Mount switch
            {
                PetDecorationLayout.Mount.Upper => Action.Upper,
                PetDecorationLayout.Mount.Lower => Action.Lower,
                _ => Action.Look
            };
        // Look and Bell count as upper here, the same as the Plan.Upper rule.
        var upper = action != Action.Lower;
        var standingFloor = PetShellGeometry.StandingFloor(module, modules, upper);
        var seams = PetShellGeometry.Seams(modules);
        // An upper pose looks for a seam where this module is the lower side, and a lower pose for
        // one where it is the upper side.
        var touching = seams.FirstOrDefault(s => upper ? s.Lower.Key == key : s.Upper.Key == key);
        var seam = touching.Upper.Key is not null;
        var plan = new Plan(action, action == Action.Look ? "距离超出当前动作范围，仅观察"
            : (seam ? "中沿落脚" : "外沿落脚") + " · " +
            (action == Action.Bell ? "侧耳轻碰铃铛"
                : upper ? "趴伏向下拨弄" : "站立向外拨弄"), module, target, standingFloor, seam);
        // The target's top must equal standingFloor+2 for upper poses or standingFloor-64 for
        // lower ones, within 0.01. With a floor of 300 an upper target must sit at 302, or the
        // layout is treated as stale.
        if (action != Action.Look &&
            MathF.Abs(target.Bounds.Y - (standingFloor + (upper ? 2 : -64))) > 0.01f)
            return Suppress("装饰位置已变化，需要重新判断");
        if (FiniteMotionClear(plan, key, decorations, modules, surface, content))
            return plan;
        // The neighbouring module across the seam, used below to allow overlap with it.
        var edge = seam
            ? upper ? touching.Upper : touching.Lower
            : default;
        // Upper and Lower also walk the follow-up frames, which Cat serves for indices of 13 and
        // up. Look and Bell check frames 0 to 12.
        for (var i = 0; i < (action is Action.Upper or Action.Lower ? PetFeatherFollowup.FrameCount : 13); i++)
        {
            var pixels = Cat(plan, i);
            // Look moves no decoration, so only the cat's patches are checked.
            var accessory = action == Action.Look
                ? (IReadOnlyList<PetShellGeometry.Patch>)Array.Empty<PetShellGeometry.Patch>()
                : Feather(plan, i);
            for (var scope = 0; scope < 2; scope++)
            {
                var scopePixels = scope == 0 ? pixels : accessory;
                var clear = ProofHints(scopePixels, target, key, decorations,
                    modules, surface, content);
                if (clear.AllClear) continue;
                foreach (var p in scopePixels)
                {
                var box = new PetDecorationLayout.Box(p.X, p.Y, p.Width, p.Height);
                if (!clear.ScreenClear && !surface.Contains(box))
                    return Suppress("动作空间不足：屏幕贴边");
                if (!clear.DecorationsClear && DecorationBlocks(box, target, decorations))
                    return Suppress("动作空间不足：其他装饰");
                if (!clear.ModulesClear)
                    foreach (var other in modules)
                    {
                        if (other.Key == key) continue;
                        // Overlap with the seam neighbour is allowed for upper poses while the box
                        // stays between standingFloor-64 and 2 below the neighbour's bottom.
                        if (box.Intersects(new PetDecorationLayout.Box(other.X, other.Y,
                            other.Width, other.Height)) &&
                            !(seam && other.Key == edge.Key && upper && box.Y >= standingFloor - 64 &&
                                box.Y + box.H <= other.Y + other.Height + 2))
                            return Suppress("动作空间不足：相邻模块");
                    }
                if (!clear.ContentClear && ContentBlocks(box, content))
                    return Suppress("落脚区域有内容，暂停互动");
            }
            }
        }
        // Reached only when every frame and scope passed the per-patch checks.
        return plan;
    }
}
