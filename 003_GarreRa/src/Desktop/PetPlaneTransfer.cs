/*
 * Plans and checks a hop of the pet from the upper rail of one wall module to the upper rail of
 * another. Candidate checks both landings against the measured module geometry. It then builds
 * timed cels from the ascent or descent frame table: take-off poses stay at the start, airborne
 * poses follow an arc, and landing poses sit at the destination. Safe tests each cel, and each
 * 2-pixel sweep step between consecutive cels, against the screen, content, drawn decorations and
 * module rectangles. Resolve runs Candidate then Safe and returns null if either fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

// Pure planner for a transfer between the upper rails of two neighbouring walls,
// drawn with the ordinary 96x64 pet atlas. It depends only on measured owner facts
// and resolved scene rectangles, so callers can exercise it without a window or timer.
internal static class PetPlaneTransfer
{
    /// <summary>
    /// Floor is the scene Y of the pet's feet: sprites are drawn in a 64-high box whose bottom edge
    /// sits on it.
    /// </summary>
    internal sealed record Landing(string Module, bool Upper, float X, float Floor);

    /// <summary>
    /// An empty Support marks an airborne cel; otherwise it holds the key of the module the feet
    /// must rest on. Drawing, when set, replaces the atlas patches for Pose.
    /// </summary>
    internal sealed record Cel(
        float X,
        float Floor,
        bool Right,
        PetPlaneTransferSprites.Pose Pose,
        int Duration,
        string Support,
        IReadOnlyList<PetShellGeometry.Patch>? Drawing = null,
        string Phase = "")
    {
        internal IReadOnlyList<PetShellGeometry.Patch> Pixels => At(X, Floor);

        /// <summary>
        /// Maps local atlas patches into scene space at any position, so sweep checks can place a
        /// cel's body off its own X and Floor. Facing right mirrors each patch inside the 96-wide
        /// frame: a patch at local X 10 with width 20 lands at x + 66.
        /// </summary>
        internal IReadOnlyList<PetShellGeometry.Patch> At(float x, float floor)
        {
            var source = Drawing ?? PetPlaneTransferSprites.Local(Pose);
            var result = new PetShellGeometry.Patch[source.Count];
            for (var i = 0; i < source.Count; i++)
            {
                var item = source[i];
                result[i] = item with
                {
                    X = x + (Right ? 96 - item.X - item.Width : item.X),
                    Y = floor - 64 + item.Y,
                };
            }
            return result;
        }
    }

    /// <summary>
    /// Cels play in list order, and Duration is their total. Epoch is only checked to be positive
    /// here.
    /// </summary>
    internal sealed record Plan(Landing From, Landing To, int Epoch, IReadOnlyList<Cel> Cels)
    {
        internal int Duration => Cels.Sum(c => c.Duration);
        internal Cel At(double time)
        {
            // NaN, infinite or negative times all select the first cel.
            var remaining = double.IsFinite(time) ? Math.Max(0, time) : 0;
            foreach (var cel in Cels)
            {
                // Example: with durations 100 and 80, time 150 passes the first cel, leaving 50,
                // which falls inside the second.
                if (remaining < cel.Duration) return cel;
                remaining -= cel.Duration;
            }
            // Times at or past the total duration hold the last cel.
            return Cels[^1];
        }
    }

    internal static Plan? Resolve(
        Landing from,
        Landing to,
        int epoch,
        IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box screen,
        IReadOnlyList<PetDecorationLayout.Box> content,
        IReadOnlyList<PetDecorationLayout.Resolved> props)
    {
        // Safe runs only on a geometrically valid candidate, so its obstacle tests never see
        // non-finite positions.
        var plan = Candidate(from, to, epoch, modules, screen);
        return plan is not null && Safe(plan, modules, screen, content, props) ? plan : null;
    }

    internal static Plan? Candidate(Landing from, Landing to, int epoch,
        IReadOnlyList<PetShellGeometry.Module> modules, PetDecorationLayout.Box screen)
    {
        if (epoch <= 0 || !float.IsFinite(from.X) || !float.IsFinite(to.X) ||
            !float.IsFinite(from.Floor) || !float.IsFinite(to.Floor) ||
            !float.IsFinite(screen.X) || !float.IsFinite(screen.Y) ||
            !float.IsFinite(screen.W) || !float.IsFinite(screen.H) ||
            screen.W <= 0 || screen.H <= 0)
        {
            return null;
        }
        var source = modules.FirstOrDefault(m => m.Key == from.Module);
        var destination = modules.FirstOrDefault(m => m.Key == to.Module);
        // A landing needs its whole 96-wide frame at least 6 pixels inside the module's left and
        // right edges.
        bool Endpoint(Landing landing, PetShellGeometry.Module m) =>
            landing.X >= m.X + 6 &&
            landing.X + 96 <= m.X + m.Width - 6;
        // Floors must equal the measured standing floor exactly, so a landing taken from stale
        // geometry is rejected rather than snapped.
        if (!PetConnectedBeam.SupportsRail(source) || !PetConnectedBeam.SupportsRail(destination) ||
            source!.Key == destination!.Key || !from.Upper || !to.Upper ||
            PetShellGeometry.StandingFloor(source, modules, true) != from.Floor ||
            PetShellGeometry.StandingFloor(destination, modules, true) != to.Floor) return null;
        // The direction of travel also becomes each cel's facing, and it decides which module edge
        // bounds the horizontal gap.
        var forward = to.X > from.X;
        var gap = forward ? destination.X - source.X - source.Width
            : source.X - destination.X - destination.Width;
        var delta = to.Floor - from.Floor;
        var span = Math.Abs(to.X - from.X);
        // Accepted shapes: modules up to 96 pixels apart and not overlapping, a height change of 2
        // to 128 pixels, and a horizontal travel of 108 to 220 pixels.
        if (gap < 0 || gap > 96 || Math.Abs(delta) < 2 || Math.Abs(delta) > 128 ||
            span is < 108 or > 220 || !Endpoint(from, source) || !Endpoint(to, destination)) return null;
        // A smaller floor is higher on screen, so a negative delta is a climb. It uses its own
        // frame table and a taller arc.
        var ascent = delta < 0;
        var frames = ascent ? PetPlaneTransferSprites.Ascent : PetPlaneTransferSprites.Descent;
        var cels = new List<Cel>();
        var intermediate = 0;
        foreach (var (pose, duration) in frames)
        {
            var x = from.X;
            var floor = from.Floor;
            var support = from.Module;
            if (pose is PetPlaneTransferSprites.Pose.Tuck or PetPlaneTransferSprites.Pose.Reach)
            {
                // The four intermediate cels sit at 20%, 40%, 65% and 85% of the hop, so the frame
                // table must hold exactly four Tuck/Reach poses; a fifth would index past the
                // array and throw.
                var t = new[] { .2f, .4f, .65f, .85f }[intermediate++];
                // The arc adds a parabola to the straight line, peaking at t = 0.5 with 100 pixels
                // above it for a climb and 64 for a drop. Example climb from (100, 400) to (260,
                // 360): at t = 0.2, x = 132 and floor = 400 - 8 - 64 = 328.
                x = Snap(from.X + (to.X - from.X) * t);
                floor = Snap(from.Floor + delta * t -
                    4 * t * (1 - t) * (ascent ? 100 : 64));
                support = "";
            }
            else if (pose is PetPlaneTransferSprites.Pose.ForeContact or PetPlaneTransferSprites.Pose.Cushion
                or PetPlaneTransferSprites.Pose.FourPaws or PetPlaneTransferSprites.Pose.Recover)
            {
                // Contact and recovery poses stand on the destination rail, while all other
                // non-airborne poses keep the start position and module.
                x = to.X;
                floor = to.Floor;
                support = to.Module;
            }
            cels.Add(new Cel(x, floor, forward, pose, duration, support));
        }
        return new Plan(from, to, epoch, cels);
    }

    /// <summary>
    /// Rounds to the nearest even pixel so airborne cels stay on a 2-pixel grid.
    /// </summary>
    private static float Snap(float value) => MathF.Round(value / 2f) * 2f;

    /// <summary>
    /// Returns whether the cel's body placed at (x, floor) passes the clear test. It first tries
    /// one union box of all patches, and falls back to testing the patches one by one.
    /// </summary>
    internal static bool ClearAt(
        Cel cel,
        float x,
        float floor,
        Func<PetDecorationLayout.Box, bool> clear,
        bool strict)
    {
        var source = cel.Drawing ?? PetPlaneTransferSprites.Local(cel.Pose);
        // An empty drawing gives no union box. In non-strict mode it then passes, because the
        // per-patch loop has nothing to test.
        var atlasCovered = source.Count > 0;
        float left = float.PositiveInfinity, top = left, right = float.NegativeInfinity,
            bottom = float.NegativeInfinity;
        for (var i = 0; i < source.Count; i++)
        {
            var local = source[i];
            var destinationX = x + (cel.Right
                ? 96 - local.X - local.Width
                : local.X);
            var destinationY = floor - 64 + local.Y;
            // A non-finite or empty patch makes the union box untrustworthy. Strict mode fails
            // outright, and non-strict mode skips straight to the per-patch test.
            if (!float.IsFinite(destinationX + destinationY + local.Width + local.Height) ||
                local.Width <= 0 || local.Height <= 0)
            {
                if (strict) return false;
                atlasCovered = false;
                break;
            }
            left = Math.Min(left, destinationX);
            top = Math.Min(top, destinationY);
            right = Math.Max(right, destinationX + local.Width);
            bottom = Math.Max(bottom, destinationY + local.Height);
        }
        if (strict && source.Count == 0) return false;
        // The union box is only a shortcut: if it touches an obstacle, the individual patches may
        // still fit around it.
        if (atlasCovered && clear(new PetDecorationLayout.Box(left, top, right - left, bottom - top))) return true;
        for (var i = 0; i < source.Count; i++)
        {
            var local = source[i];
            var box = new PetDecorationLayout.Box(
                x + (cel.Right ? 96 - local.X - local.Width : local.X),
                floor - 64 + local.Y,
                local.Width,
                local.Height);
            if (!clear(box)) return false;
        }
        return true;
    }

    // Every cel is checked where it stands, and every interpolated step between two
    // cels is checked with both the previous body and the next one.
    internal static bool Safe(Plan plan, IReadOnlyList<PetShellGeometry.Module> modules,
        PetDecorationLayout.Box screen, IReadOnlyList<PetDecorationLayout.Box> content,
        IReadOnlyList<PetDecorationLayout.Resolved> props)
    {
        var obstacles = content.ToArray();
        // Decorations that draw no pixels are ignored; every other decoration blocks with its full
        // bounds.
        var decorations = props.Where(d => d.Pixels.Count > 0).Select(d => d.Bounds).ToArray();
        // The rectangles of all valid modules are solid, so a body may not pass through any wall,
        // including the two being jumped between.
        var solids = modules.Where(PetConnectedBeam.Valid).Select(m => new PetDecorationLayout.Box(m.X, m.Y, m.Width, m.Height)).ToArray();
        bool Clear(PetDecorationLayout.Box box)
        {
            if (!screen.Contains(box)) return false;
            for (var i = 0; i < obstacles.Length; i++) if (box.Intersects(obstacles[i])) return false;
            for (var i = 0; i < decorations.Length; i++) if (box.Intersects(decorations[i])) return false;
            for (var i = 0; i < solids.Length; i++) if (box.Intersects(solids[i])) return false;
            return true;
        }
        // No continuity relaxation: a jump that needs too many sweep steps makes the
        // plan invalid.
        for (var index = 0; index < plan.Cels.Count; index++)
        {
            var cel = plan.Cels[index];
            if (!ClearAt(cel, cel.X, cel.Floor, Clear, strict: false)) return false;
            // This rejects atlases whose feet have drifted off the rail.
            if (cel.Support.Length > 0)
            {
                var module = modules.FirstOrDefault(m => m.Key == cel.Support);
                if (!PetConnectedBeam.SupportsRail(module) ||
                    PetShellGeometry.StandingFloor(module, modules, true) != cel.Floor) return false;
                // Foot pixels are patches whose bottom edge lies exactly on the floor. At least 8
                // pixels of them must touch the rail, and every one must stay 4 pixels inside the
                // module's edges.
                var footPixels = cel.Pixels.Where(p => p.Y + p.Height == cel.Floor).ToArray();
                if (footPixels.Sum(p => p.Width) < 8 ||
                    footPixels.Any(p => p.X < module!.X + 4 ||
                        p.X + p.Width > module.X + module.Width - 4)) return false;
            }
            if (index == 0) continue;
            var previous = plan.Cels[index - 1];
            // Each sweep step moves at most 2 pixels on either axis. Example: a move of 32 across
            // and 72 up gives 36 segments, so 35 in-between positions are tested.
            var segments = (int)Math.Ceiling(Math.Max(Math.Abs(cel.X - previous.X),
                Math.Abs(cel.Floor - previous.Floor)) / 2f);
            // More than 256 segments means a jump of over 512 pixels between two cels.
            if (segments > 256) return false;
            // Both the outgoing and incoming bodies are tested at every in-between position,
            // because either may be on screen while the frame changes.
            for (var step = 1; step < segments; step++)
            {
                var amount = step / (float)segments;
                var x = previous.X + (cel.X - previous.X) * amount;
                var floor = previous.Floor + (cel.Floor - previous.Floor) * amount;
                if (!ClearAt(previous, x, floor, Clear, strict: false) ||
                    !ClearAt(cel, x, floor, Clear, strict: false)) return false;
            }
        }
        return true;
    }
}
