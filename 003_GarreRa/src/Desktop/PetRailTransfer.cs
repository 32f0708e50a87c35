/*
 * Builds and checks a frame-by-frame plan that moves the pet between two landings in one column of
 * rail-capable modules. It walks out past the outer side edge, climbs up or down that edge in
 * moves of at most 8, and walks back in onto the other landing. Resolve keeps a plan from
 * Candidate only if Safe accepts it. Safe tests every step, and points interpolated between steps,
 * against the screen, content, decorations and module solids. DetourCandidate swaps blocked rail
 * steps for a short airborne swing outward, and its result still has to pass Safe.
 */
namespace GarreRa.Desktop;

// 在贴墙侧框间爬行：先从边撑货架脱离，并穿过过渡区在它上方的相邻框重新找胶合。
internal static class PetRailTransfer
{
    /// <summary>
    /// Safe rejects any step whose contact is not Ground, Air or Rail, so ScreenEdge never appears
    /// in an accepted plan.
    /// </summary>
    internal enum Contact
    {
        Ground,
        Air,
        Rail,
        ScreenEdge
    }

    /// <summary>
    /// Ground is set only for Contact.Ground steps; Safe rejects a Ground step without it and
    /// checks its floor against the module.
    /// </summary>
    internal sealed record Step(PetPlaneTransfer.Cel Cel, Contact Contact, PetPlaneTransfer.Landing? Ground = null)
    {
        internal IReadOnlyList<PetShellGeometry.Patch> Pixels => Cel.Pixels;
    }

    internal sealed record Plan(
        PetPlaneTransfer.Landing From,
        PetPlaneTransfer.Landing To,
        bool Left,
        int Epoch,
        IReadOnlyList<Step> Steps)
    {
        /// <summary>
        /// Sums the same per-step durations that At walks through, so At never runs past Duration
        /// except at the final step.
        /// </summary>
        internal int Duration => Steps.Sum(s => s.Cel.Duration);

        /// <summary>
        /// Clamps a negative or non-finite time to 0, then subtracts durations until the remainder
        /// falls inside a step. With holds 160, 220, 180, time 400 leaves 240 after the first step
        /// and 20 after the second, so it picks the third; any time past the end returns the last
        /// step, which needs a non-empty list.
        /// </summary>
        internal Step At(double time)
        {
            var cursor = double.IsFinite(time) ? Math.Max(0, time) : 0;
            foreach (var step in Steps)
            {
                if (cursor < step.Cel.Duration) return step;
                cursor -= step.Cel.Duration;
            }
            return Steps[^1];
        }
    }

    /// <summary>
    /// Does not try DetourCandidate; a candidate that fails Safe just yields null.
    /// </summary>
    internal static Plan? Resolve(
        PetPlaneTransfer.Landing from,
        PetPlaneTransfer.Landing to,
        bool left,
        int epoch,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box screen,
        IReadOnlyList<PetDecorationLayout.Box> content,
        IReadOnlyList<PetDecorationLayout.Resolved> props)
    {
        var candidate = Candidate(from, to, left, epoch, modules, screen, content, props);
        return candidate != null && Safe(candidate, modules, screen, content, props) ? candidate : null;
    }

    /// <summary>
    /// Pass supportNodes to reuse a graph already resolved for this epoch instead of resolving it
    /// again.
    /// </summary>
    internal static Plan? Candidate(
        PetPlaneTransfer.Landing from,
        PetPlaneTransfer.Landing to,
        bool left,
        int epoch,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box screen,
        IReadOnlyList<PetDecorationLayout.Box> content,
        IReadOnlyList<PetDecorationLayout.Resolved> props,
        IReadOnlyList<PetSupportGraph.Node>? supportNodes = null)
    {
        // Rounds to the nearest even value with MathF's default midpoint-to-even rule: 41.2 gives
        // 42, while 57 gives 56 because 28.5 rounds to 28.
        static float Snap(float s) => MathF.Round(s / 2) * 2;
        var a = modules.FirstOrDefault(m => m.Key == from.Module);
        var b = modules.FirstOrDefault(m => m.Key == to.Module);
        // Both modules must share X and width, so the climb stays on one vertical edge. The floors
        // must differ by an even amount from 96 to 640, which lets the 8-unit climb loop below end
        // exactly on its target.
        if (epoch <= 0 || !PetConnectedBeam.SupportsRail(a) || !PetConnectedBeam.SupportsRail(b)
            || a.X != b.X || a.Width != b.Width || !float.IsFinite(from.X + to.X + from.Floor + to.Floor)
            || from.Floor == to.Floor || Math.Abs(from.Floor - to.Floor) is < 96 or > 640
            || Math.Abs(from.Floor - to.Floor) % 2 != 0) return null;
        var nodes = supportNodes ?? PetSupportGraph.Resolve(epoch, modules, props, screen, content);
        // A landing counts only if some support node lists its module as an owner and holds the
        // same upper flag, floor and X place.
        bool OnNode(PetPlaneTransfer.Landing l) =>
            nodes.Any(n => n.Upper == l.Upper && n.Owners.Contains(l.Module) && n.Space.Floor == l.Floor && n.Space.Places.Contains(l.X));
        if (!OnNode(from) || !OnNode(to)) return null;
        // Start and end must sit at the edge slot: 6 in from the left side, or 102 (the 96-wide
        // body plus 6) in from the right. With X 100 and width 400 that is 106 or 398.
        if (from.X != (left ? a.X + 6 : a.X + a.Width - 102) || to.X != (left ? b.X + 6 : b.X + b.Width - 102)) return null;
        var side = left ? PetShellGeometry.Join.Left : PetShellGeometry.Join.Right;
        // Any rail module in this column that spans the vertical gap and whose resolved join
        // includes the climbing side aborts the plan.
        if (modules.Where(m => PetConnectedBeam.SupportsRail(m) && m.X == a.X && m.Width == a.Width
                && m.Y < Math.Max(from.Floor, to.Floor) && m.Y + m.Height > Math.Min(from.Floor, to.Floor))
            .ToArray().Any(m => (PetShellGeometry.ResolveJoin(m, modules) & side) != 0)) return null;
        var outside = left ? a.X + 4 - 96 : a.X + a.Width - 4;
        // Floors grow downward, so a larger target floor means descending.
        var descend = to.Floor > from.Floor;
        var steps = new List<Step>();
        // Frames with a landing become Ground contact tied to its module; without one they are Air
        // with an empty module key.
        void Ground(PetPlaneTransferSprites.Pose pose, float x, float floor, bool right, int hold, string phase,
            PetPlaneTransfer.Landing? ground = null)
            => steps.Add(new Step(new PetPlaneTransfer.Cel(x, floor, right, pose, hold, ground?.Module ?? "", Phase: phase),
                ground == null ? Contact.Air : Contact.Ground, ground));
        // Mirrors each climb piece inside the 96-wide frame and uses it as the cel's Drawing,
        // which CarriedLandingSafe reads ahead of the placeholder Stand pose.
        void Rail(PetRailClimbSprites.Pose pose, float floor, int hold, string phase, int advanceCells = 4)
        {
            var local = PetRailClimbSprites.Local(pose, advanceCells)
                .Select(p => p with { X = 96 - p.X - p.Width })
                .ToArray();
            steps.Add(new Step(
                new PetPlaneTransfer.Cel(outside, floor, left, PetPlaneTransferSprites.Pose.Stand, hold, "", Drawing: local, Phase: phase),
                Contact.Rail));
        }
        // 先抬头看清目标框，再沿边收身；四爪贴平后才离开侧框。
        Ground(PetPlaneTransferSprites.Pose.Stand, from.X, from.Floor, !left, 160, "沿边站稳", from);
        Ground(PetPlaneTransferSprites.Pose.Look, from.X, from.Floor, !left, 220, "看看侧框", from);
        Ground(PetPlaneTransferSprites.Pose.Coil, from.X, from.Floor, !left, 180, "沿边收身", from);
        // Starting on an upper landing at the module's top edge lifts the slide out by 24;
        // otherwise it keeps the landing floor.
        var departureFloor = from.Upper && from.Floor == a.Y
            ? from.Floor - 24
            : from.Floor;
        // Two Tuck frames at half and full distance to the outside slot; with from.X 106 and
        // outside 8 the halfway point 57 snaps to 56.
        foreach (var t in new[] { .5f, 1f })
            Ground(PetPlaneTransferSprites.Pose.Tuck, Snap(from.X + (outside - from.X) * t), departureFloor, !left,
                100, "移向外侧抓框");
        // Rail floors run one body height (64) below the walking floors on the lower end.
        // Descending from 200 to 360 climbs from 264 to 360; ascending from 360 to 200 climbs from
        // 360 to 264.
        var base_ = from.Floor + (descend ? 64 : 0);
        Rail(PetRailClimbSprites.Pose.Grip, base_, 180, "抱住侧框");
        var target = to.Floor + (descend ? 0 : 64);
        var climbs = 0;
        for (var floor = base_; floor != target;)
        {
            // Moves 8 at a time and then by the even remainder: a 36-unit climb goes 8, 8, 8, 8,
            // 4.
            var next = floor + Math.Sign(target - floor) * Math.Min(8, Math.Abs(target - floor));
            // 下降：后腿下踩，前腿重新找下一抓点，再依次摁实四爪。
            // 上升：前腿交替上探并钩住下一处木纹，后腿完成重心上提。
            var advance = (int)Math.Abs(next - floor) / 2;
            if (descend)
            {
                Rail(PetRailClimbSprites.Pose.ForeSearch, floor, 100, "寻找下一个抓点");
                Rail(PetRailClimbSprites.Pose.ForeSet, floor, 100, "前爪换抓点");
                Rail(PetRailClimbSprites.Pose.WeightDown, next, 120, "下移重心", advance);
                Rail(PetRailClimbSprites.Pose.HindSet, next, 100, "后爪跟上");
                Rail(PetRailClimbSprites.Pose.Grip, next, 100, "四爪抱稳");
            }
            else
            {
                Rail(PetRailClimbSprites.Pose.ForeUp, floor, 120, "前爪向上抓");
                Rail(PetRailClimbSprites.Pose.WeightUp, next, 120, "后爪推身向上", advance);
                Rail(PetRailClimbSprites.Pose.Grip, next, 140, "收爪抱稳");
            }
            floor = next;
            // Every sixth climb cycle adds a 240-long look frame at the new floor.
            if (++climbs % 6 == 0) Rail(descend ? PetRailClimbSprites.Pose.LookDown : PetRailClimbSprites.Pose.Look, floor, 240, "抱稳看一眼");
        }
        // Checks the standing floor of the target module rather than to.Floor, and lifts the
        // walk-in by 24 only when that upper floor is the module's top Y.
        var arriveFloor = to.Upper && PetShellGeometry.StandingFloor(b, modules, true) == b.Y
            ? to.Floor - 24
            : to.Floor;
        // 向上离开前必须先收身越过沿边。
        if (!descend) Ground(PetPlaneTransferSprites.Pose.Tuck, outside, arriveFloor, left, 100, "抬身越过沿边");
        // Four Reach frames at quarter steps from the outside slot to to.X. They carry no landing,
        // so they are Air and skip the ground checks.
        foreach (var t in new[] { .25f, .5f, .75f, 1 })
            Ground(PetPlaneTransferSprites.Pose.Reach, Snap(outside + (to.X - outside) * t), arriveFloor, left,
                100, "收爪移入落脚区");
        Ground(PetPlaneTransferSprites.Pose.ForeContact, to.X, to.Floor, left, 100, "前爪试沿", to);
        Ground(PetPlaneTransferSprites.Pose.FourPaws, to.X, to.Floor, left, 160, "四爪落稳", to);
        Ground(PetPlaneTransferSprites.Pose.Cushion, to.X, to.Floor, left, 140, "缓冲落脚", to);
        Ground(PetPlaneTransferSprites.Pose.Recover, to.X, to.Floor, left, 220, "新木沿站稳", to);
        return new Plan(from, to, left, epoch, steps);
    }

    // 障碍横向逼近但木面尚有余量时绕出支撑体；当前侧完全无余量时不搜索对侧或跳窗。
    internal static Plan? DetourCandidate(Plan plan, IReadOnlyList<PetDecorationLayout.Resolved> props)
    {
        // Only props that actually draw pixels count as obstacles.
        var obstacles = props.Where(d => d.Pixels.Count > 0).ToArray();
        // Only rail steps are tested; walking and airborne frames that touch a prop are left to
        // Safe.
        var blocked = Enumerable.Range(0, plan.Steps.Count)
            .Where(i => plan.Steps[i].Contact == Contact.Rail && plan.Steps[i].Pixels.Any(p =>
                obstacles.Any(d => new PetDecorationLayout.Box(p.X, p.Y, p.Width, p.Height).Intersects(d.Bounds))))
            .ToArray();
        if (blocked.Length == 0) return null;
        var descend = plan.To.Floor > plan.From.Floor;
        var first = blocked[0];
        var last = blocked[^1];
        // 不能只回退挡住的那一格，否则仍会滑入侧挂件。
        var departure = -1;
        // Backs off to the nearest earlier rail step at least 16 before the first blocked one
        // along the direction of travel, measured up when descending and down when ascending.
        for (var i = first - 1; i >= 0; i--)
            if (plan.Steps[i].Contact == Contact.Rail && (descend
                    ? plan.Steps[i].Cel.Floor <= plan.Steps[first].Cel.Floor - 16
                    : plan.Steps[i].Cel.Floor >= plan.Steps[first].Cel.Floor + 16))
            { departure = i; break; }
        var arrival = -1;
        // Looks for a matching rail step at least 16 past the last blocked one; without both ends
        // no detour is built.
        for (var i = last + 1; i < plan.Steps.Count; i++)
            if (plan.Steps[i].Contact == Contact.Rail && (descend
                    ? plan.Steps[i].Cel.Floor >= plan.Steps[last].Cel.Floor + 16
                    : plan.Steps[i].Cel.Floor <= plan.Steps[last].Cel.Floor - 16))
            { arrival = i; break; }
        if (departure < 0 || arrival < 0) return null;
        var departureCel = plan.Steps[departure].Cel;
        var arrivalCel = plan.Steps[arrival].Cel;
        var arc = arrivalCel.Floor - departureCel.Floor;
        // The swing must span 16 to 144 vertically.
        if (Math.Abs(arc) is > 144 or < 16) return null;
        // 出发帧和复位帧一并越过挡住路线的挂件；候选失败则保持原样暂停。
        var sideObstacles = obstacles.Where(d => blocked.Any(i => plan.Steps[i].Pixels.Any(p =>
            new PetDecorationLayout.Box(p.X, p.Y, p.Width, p.Height).Intersects(d.Bounds)))).ToArray();
        // Offset is how far the body must move outward to clear the nearest hit obstacle plus 8.
        // On the left, with departure X 8 and an obstacle at 70, it is 8 + 96 - 70 + 8 = 42. It is
        // then raised to at least 32, rounded up to even, and refused above 64.
        var offset = plan.Left
            ? departureCel.X + 96 - sideObstacles.Min(d => d.Bounds.X) + 8
            : sideObstacles.Max(d => d.Bounds.X + d.Bounds.W) + 8 - departureCel.X;
        offset = MathF.Ceiling(Math.Max(32, offset) / 2) * 2;
        if (offset > 64) return null;
        var sign = plan.Left ? -1 : 1;
        // Keeps every step up to and including the departure frame.
        var detour = new List<Step>(plan.Steps.Take(departure + 1));
        static float Round(float value) => MathF.Round(value / 2) * 2;
        // Airborne frames step outward by a fraction of the offset, with X and floor each rounded
        // to even; -12 lifts the body slightly.
        void Air(PetPlaneTransferSprites.Pose pose, float fraction, float floor, int hold, string phase)
            => detour.Add(new Step(new PetPlaneTransfer.Cel(Round(departureCel.X + sign * offset * fraction), Round(floor),
                departureCel.Right, pose, hold, "", Phase: phase), Contact.Air));
        Air(PetPlaneTransferSprites.Pose.Tuck, .5f, departureCel.Floor - 12, 100, "收身避开挂件");
        Air(PetPlaneTransferSprites.Pose.Tuck, 1, departureCel.Floor + arc * .35f, 120, "向外绕过挂件");
        Air(PetPlaneTransferSprites.Pose.Reach, 1, departureCel.Floor + arc * .75f, 120, "看向下一处抓点");
        Air(PetPlaneTransferSprites.Pose.Reach, .5f, arrivalCel.Floor + (descend ? 0 : -12), 100, "伸爪回到侧框");
        // Rejoins the original plan at the arrival frame. Plan.From, To and Epoch are unchanged,
        // and the new list is not checked here.
        detour.AddRange(plan.Steps.Skip(arrival));
        return plan with { Steps = detour };
    }

    internal static bool Safe(
        Plan plan,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box screen,
        IReadOnlyList<PetDecorationLayout.Box> content,
        IReadOnlyList<PetDecorationLayout.Resolved> props)
    {
        // 先限定路线长度与屏幕矩形。
        if (plan.Epoch <= 0 || !float.IsFinite(screen.X + screen.Y + screen.W + screen.H)
            || screen.W <= 0 || screen.H <= 0
            || plan.Steps.Count is > 2048 or 0) return false;
        var root = modules.FirstOrDefault(m => m.Key == plan.From.Module);
        if (!PetConnectedBeam.SupportsRail(root)) return false;
        var rooms = new List<(string Owner, PetDecorationLayout.Box Area)>();
        // Each landing must sit on its module's standing floor. It also opens a 64-tall room, the
        // full module width, above that floor where the body may overlap module solids.
        foreach (var landing in new[] { plan.From, plan.To })
        {
            var owner = modules.FirstOrDefault(m => m.Key == landing.Module);
            if (!PetConnectedBeam.SupportsRail(owner)
                || PetShellGeometry.StandingFloor(owner, modules, landing.Upper) != landing.Floor) return false;
            // 底/顶接合盖是落脚格的一部分；允许身体在框内左右穿越，外缘仍不放行。
            if (!landing.Upper) rooms.Add((owner.Key, new(owner.X, landing.Floor - 64, owner.Width, 64)));
            else
            {
                // For an upper landing the room is credited to the rail module sitting directly on
                // top of the owner; if none exists, no room is added.
                var cover = modules.FirstOrDefault(m => PetConnectedBeam.SupportsRail(m) && m.X == owner.X
                    && m.Width == owner.Width && m.Y + m.Height == owner.Y);
                if (cover.Key != null)
                    rooms.Add((cover.Key, new(owner.X, landing.Floor - 64, owner.Width, 64)));
            }
        }
        var obstacles = content.ToArray();
        var decorations = props.Where(d => d.Pixels.Count > 0).Select(d => d.Bounds).ToArray();
        // Running marks solids in the root's column with no join on the climbing side. A body
        // fully outside their Edge passes through them.
        var solids = modules.Where(PetConnectedBeam.Valid).Select(m => (
            m.Key,
            Area: new PetDecorationLayout.Box(m.X, m.Y, m.Width, m.Height),
            // 侧壁本体只有内缘木边；框内上下缘不是支撑。
            Running: PetConnectedBeam.SupportsRail(m) && m.X == root.X && m.Width == root.Width
                && (PetShellGeometry.ResolveJoin(m, modules) & (plan.Left ? PetShellGeometry.Join.Left : PetShellGeometry.Join.Right)) == 0,
            Edge: plan.Left ? m.X + 4 : m.X + m.Width - 4))
            .ToArray();
        // Outer paws must end exactly on this line: 4 inside the root's left edge, or 4 inside its
        // right edge.
        var edge = plan.Left ? root.X + 4 : root.X + root.Width - 4;
        // Collects the vertical spans, in absolute Y, of 6-wide drawn pieces of the shell flush
        // with the edge line; these spans are the only boards a rail paw may grip.
        var sideWood = modules.Where(m => PetConnectedBeam.SupportsRail(m) && m.X == root.X && m.Width == root.Width
                && (PetShellGeometry.ResolveJoin(m, modules) & (plan.Left ? PetShellGeometry.Join.Left : PetShellGeometry.Join.Right)) == 0)
            .SelectMany(m => PetShellGeometry.Build(m.Width, m.Height, PetShellGeometry.ResolveJoin(m, modules))
                .Where(wood => !wood.Background && wood.Color == 8482387 && wood.Width == 6
                    && (plan.Left ? m.X + wood.X == edge : m.X + wood.X + wood.Width == edge))
                .Select(wood => (M: m, Low: m.Y + wood.Y, High: m.Y + wood.Y + wood.Height)))
            .ToArray();
        // Rejects boxes leaving the screen or touching content or decorations. A solid that the
        // box overlaps is allowed only if it is a running side and the box lies fully outside the
        // edge, or if the box fits inside one of that solid's rooms.
        bool InRoom(PetDecorationLayout.Box box)
        {
            if (!screen.Contains(box)) return false;
            for (var i = 0; i < obstacles.Length; i++)
                if (box.Intersects(obstacles[i])) return false;
            for (var i = 0; i < decorations.Length; i++)
                if (box.Intersects(decorations[i])) return false;
            for (var i = 0; i < solids.Length; i++)
            {
                var (owner, area, running, barrier) = solids[i];
                if (!box.Intersects(area)) continue;
                if (running && (plan.Left ? box.X + box.W <= barrier : box.X >= barrier)) continue;
                var allowed = false;
                for (var j = 0; j < rooms.Count; j++)
                    if (rooms[j].Owner == owner && rooms[j].Area.Contains(box)) { allowed = true; break; }
                if (!allowed) return false;
            }
            return true;
        }
        // Tries the whole bounding box first. If that fails, or any piece is non-finite or empty,
        // each piece is tested alone. An empty list passes.
        bool BodyPiecesInRoom(IReadOnlyList<PetShellGeometry.Patch> pixels)
        {
            var bounding = pixels.Count > 0;
            var left = float.PositiveInfinity;
            var top = float.PositiveInfinity;
            var right = float.NegativeInfinity;
            var bottom = float.NegativeInfinity;
            for (var i = 0; i < pixels.Count; i++)
            {
                var p = pixels[i];
                // NaN/Infinity会让边界Union绕过后续逐块校验，但不表示真实几何。
                if (!float.IsFinite(p.X + p.Y + p.Width + p.Height) || p.Width <= 0 || p.Height <= 0)
                {
                    bounding = false;
                    break;
                }
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X + p.Width);
                bottom = Math.Max(bottom, p.Y + p.Height);
            }
            if (bounding && InRoom(new(left, top, right - left, bottom - top))) return true;
            // 整体外接框不合格时仍要求每一块都在房框内。
            for (var i = 0; i < pixels.Count; i++)
            {
                var p = pixels[i];
                if (!InRoom(new(p.X, p.Y, p.Width, p.Height))) return false;
            }
            return true;
        }
        // A paw touches the board when its whole height lies within one wood span.
        bool BoardContact(PetShellGeometry.Patch paw)
        {
            for (var i = 0; i < sideWood.Length; i++)
                if (paw.Y >= sideWood[i].Low && paw.Y + paw.Height <= sideWood[i].High) return true;
            // 两截侧墙端面相接处允许不超过1px的缝隙；无缝或塞入该格仍算穿入/悬空。
            if (paw.Height != 2) return false;
            for (var lower = 0; lower < sideWood.Length; lower++)
            for (var upper = 0; upper < sideWood.Length; upper++)
            {
                var low = sideWood[lower];
                var high = sideWood[upper];
                // Only pairs where the lower module's bottom meets the upper module's top are
                // considered. The paw must stay within 1 of the gap, and at least 1 of its 2 units
                // must overlap wood.
                if (low.M.Key == high.M.Key || low.M.Y + low.M.Height != high.M.Y) continue;
                var sealGap = high.Low - low.High;
                if (sealGap <= 0 || sealGap > 1 || paw.Y < low.High - 1 || paw.Y + paw.Height > high.Low + 1) continue;
                var span = Math.Max(0, Math.Min(paw.Y + paw.Height, low.High) - Math.Max(paw.Y, low.Low))
                    + Math.Max(0, Math.Min(paw.Y + paw.Height, high.High) - Math.Max(paw.Y, high.Low));
                if (span >= 1) return true;
            }
            return false;
        }
        // Each piece whose outer side lies exactly on the edge must grip wood, and at least four
        // such paws are needed.
        bool OuterPawsContact(IReadOnlyList<PetShellGeometry.Patch> pixels)
        {
            var counted = 0;
            for (var i = 0; i < pixels.Count; i++)
            {
                var p = pixels[i];
                if (plan.Left ? p.X + p.Width != edge : p.X != edge) continue;
                if (!BoardContact(p)) return false;
                counted++;
            }
            return counted >= 4;
        }
        // Same paw test for a cel moved to an interpolated position: it mirrors facing-right
        // pieces in the 96-wide frame and turns local Y into absolute Y via floor - 64.
        bool CarriedLandingSafe(PetPlaneTransfer.Cel cel, float x, float floor)
        {
            var pixels = cel.Drawing ?? PetPlaneTransferSprites.Local(cel.Pose);
            var counted = 0;
            for (var i = 0; i < pixels.Count; i++)
            {
                var p = pixels[i];
                var px = x + (cel.Right ? 96 - p.X - p.Width : p.X);
                if (plan.Left ? px + p.Width != edge : px != edge) continue;
                p = p with { X = px, Y = floor - 64 + p.Y };
                if (!BoardContact(p)) return false;
                counted++;
            }
            return counted >= 4;
        }
        // 每格逻辑像素必须落进白盒以及主木框/底盖两种允许区；
        // 运动插值仍逐2px采样，避免从一隔室直接横穿另一隔室。
        foreach (var step in plan.Steps)
        {
            var cel = step.Cel;
            var pixels = step.Pixels;
            if (step.Contact is not (Contact.Ground or Contact.Air or Contact.Rail)
                || !float.IsFinite(cel.X + cel.Floor) || cel.Duration is <= 0 or > 1000
                || !BodyPiecesInRoom(pixels)
                || step.Contact == Contact.Rail && !OuterPawsContact(pixels)) return false;
            if (step.Contact == Contact.Ground)
            {
                if (step.Ground is not { } ground) return false;
                var area = modules.FirstOrDefault(m => m.Key == ground.Module);
                if (!PetConnectedBeam.SupportsRail(area)
                    || PetShellGeometry.StandingFloor(area, modules, ground.Upper) != ground.Floor) return false;
                // Pieces whose bottom is exactly on the floor must total at least 8 wide and stay
                // 4 inside both module sides, and no piece may hang below the floor.
                var contact = pixels.Where(p => p.Y + p.Height == ground.Floor).ToArray();
                if (contact.Sum(p => p.Width) < 8
                    || contact.Any(p => p.X < area.X + 4
                        || p.X + p.Width > area.X + area.Width - 4)
                    || pixels.Any(p => p.Y + p.Height > ground.Floor)) return false;
            }
        }
        // Samples between consecutive steps every 2 units along the larger axis. A move of 8 gives
        // 4 segments, so both poses are checked at t = 0.25, 0.5 and 0.75. Moves over 512 are
        // refused, and rail-to-rail moves must also keep paw grip at each sample.
        for (var s = 1; s < plan.Steps.Count; s++)
        {
            var previous = plan.Steps[s - 1];
            var current = plan.Steps[s];
            var a = previous.Cel;
            var b = current.Cel;
            var segments = (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Floor - a.Floor)) / 2);
            if (segments > 256) return false;
            for (var i = 1; i < segments; i++)
            {
                var t = i / (float)segments;
                var x = a.X + (b.X - a.X) * t;
                var floor = a.Floor + (b.Floor - a.Floor) * t;
                if (!PetPlaneTransfer.ClearAt(a, x, floor, InRoom, false) || !PetPlaneTransfer.ClearAt(b, x, floor, InRoom, false)
                    || previous.Contact == Contact.Rail && current.Contact == Contact.Rail
                    && (!CarriedLandingSafe(a, x, floor) || !CarriedLandingSafe(b, x, floor))) return false;
            }
        }
        return true;
    }
}
