/*
 * Places pixel-art decorations around the edges of displayed modules. Resolve validates each
 * choice, sizes it from its sprite and positions it by slot and Position. It then marks the choice
 * placed, stowed with a reason, or failed. Candidates are checked in a fixed order against module
 * joins, the surface, other modules and earlier placed boxes, so earlier entries win conflicts.
 * Sprite builds static patches from 2-pixel cells, while mounted feathers and bells come from
 * animation frames recoloured to the chosen accent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace GarreRa.Desktop;

internal static class PetDecorationLayout {
    internal enum Slot { Top, Left, Right, WrapLeft, WrapRight, Bottom }
    internal enum Kind { None, Mouse, Yarn, Box, Feather, Bell, Sisal, Hammock, Off }
    internal enum Mount { Distributed, Upper, Lower }
    /// <summary>
    /// Position and Color must each be 0 to 2, and Resolve rejects anything else.
    /// </summary>
    internal record Choice(string Module, Slot Slot, Kind Kind, int Position = 1, int Color = 0, Mount Mount = Mount.Distributed);
    /// <summary>
    /// For a failed choice, Bounds is default and Pixels is empty; for a stowed one, Bounds is set
    /// but Pixels is empty.
    /// </summary>
    internal record Resolved(Choice Choice, Box Bounds, string Status, IReadOnlyList<PetShellGeometry.Patch> Pixels);
    internal record struct Box(float X, float Y, float W, float H) {
        /// <summary>
        /// Strict comparisons mean boxes that only share an edge do not intersect.
        /// </summary>
        internal bool Intersects(Box b) => X < b.X + b.W && X + W > b.X && Y < b.Y + b.H && Y + H > b.Y;
        /// <summary>
        /// Inclusive bounds, so a box flush with an edge is still contained.
        /// </summary>
        internal bool Contains(Box b) => b.X >= X && b.Y >= Y && b.X + b.W <= X + W && b.Y + b.H <= Y + H;
    }
    /// <summary>
    /// None passes in every slot, but Off matches no slot, so it is always rejected.
    /// </summary>
    internal static bool Allowed(Slot slot, Kind kind) => kind == Kind.None || slot switch {
        Slot.Top => kind is Kind.Mouse or Kind.Yarn or Kind.Box,
        Slot.Left or Slot.Right => kind is Kind.Feather or Kind.Bell,
        Slot.WrapLeft or Slot.WrapRight => kind == Kind.Sisal,
        Slot.Bottom => kind == Kind.Hammock,
        _ => false,
    };
    internal static IReadOnlyList<Resolved> Resolve(IReadOnlyList<Choice> choices, IReadOnlyList<PetShellGeometry.Module> modules, Box surface) {
        var resolved = new List<Resolved>();
        // Ordinal module key, then slot enum order, makes results independent of input order and
        // decides which duplicate wins the overlap check.
        foreach (var c in choices.OrderBy(c => c.Module, StringComparer.Ordinal).ThenBy(c => c.Slot)) {
            Resolved Fail(string reason) => new(c, default, reason, []);
            if (c.Kind == Kind.None) continue;
            var module = modules.FirstOrDefault(m => m.Key == c.Module);
            // A non-Distributed mount is valid only for a Feather (either mount) or an Upper Bell,
            // and only on Left or Right.
            if (!Allowed(c.Slot, c.Kind) || c.Position is < 0 or > 2 || c.Color is < 0 or > 2 || !Enum.IsDefined(c.Mount) || c.Mount != Mount.Distributed && (c.Kind != Kind.Feather && (c.Kind != Kind.Bell || c.Mount != Mount.Upper) || c.Slot is not (Slot.Left or Slot.Right))) { resolved.Add(Fail("配置无效")); continue; }
            // A missing module shows up as a lookup default with a null Key.
            if (module.Key == null) { resolved.Add(Fail("模块未显示")); continue; }
            // Summing the four values makes one finiteness check catch NaN or infinity in any of
            // them.
            if (!float.IsFinite(module.X + module.Y + module.Width + module.Height) || module.Width < 208f || module.Height < 72f) { resolved.Add(Fail("模块空间不足")); continue; }
            var pixels = c.Mount == Mount.Distributed ? Sprite(c.Kind, c.Color) : MountedDecoration(c, 0);
            float sw = pixels.Max(p => p.X + p.Width), sh = pixels.Max(p => p.Y + p.Height);
            // Requires a 16-pixel margin at each end along the slot's edge, matching the 16 that
            // Off starts from.
            if (c.Slot is Slot.Top or Slot.Bottom ? module.Width < sw + 32f : module.Height < sh + 32f) { resolved.Add(Fail("已收纳：模块空间不足")); continue; }
            // Mirrors the sprite horizontally within its own width, so right-side items face the
            // other way.
            if (c.Slot == Slot.Right) pixels = [.. pixels.Select(p => p with { X = sw - p.X - p.Width })];
            float x = module.X, y = module.Y;
            // Spreads the free length by Position and snaps to even pixels. For length 208 and
            // size 20, the free length is 156: Position 0 gives floor(47.2/2)*2=46, Position 1
            // gives 94, and Position 2 gives 140.
            float Off(float length, float size) => MathF.Floor((16f + (length - 32f - size) * (.2f + .3f * c.Position)) / 2f) * 2f;
            switch (c.Slot) {
                case Slot.Top: x += Off(module.Width, sw); y += 2f - sh; break;
                case Slot.Bottom: x += Off(module.Width, sw); y += module.Height - 10f; break;
                case Slot.Left: x -= sw - 4f; y += Off(module.Height, sh); break;
                case Slot.Right: x += module.Width - 4f; y += Off(module.Height, sh); break;
                case Slot.WrapLeft: x += 4f; y += Off(module.Height, sh); break;
                default: x += module.Width - 10f; y += Off(module.Height, sh); break;
            }
            // Mounted items ignore the slot's vertical offset and sit relative to the standing
            // floor instead.
            if (c.Mount != Mount.Distributed) y = PetShellGeometry.StandingFloor(module, modules, c.Mount == Mount.Upper) + (c.Mount == Mount.Upper ? 2 : -64);
            var box = new Box(x, y, sw, sh);
            var join = c.Slot switch { Slot.Top => PetShellGeometry.Join.Top, Slot.Bottom => PetShellGeometry.Join.Bottom, Slot.Left or Slot.WrapLeft => PetShellGeometry.Join.Left, _ => PetShellGeometry.Join.Right };
            var status = "已放置";
            // Reasons are tested in order and the first match wins, so a join stows an item even
            // if it also overlaps something else.
            if ((PetShellGeometry.ResolveJoin(module, modules) & join) != 0) status = "已收纳：模块接缝";
            else if (!surface.Contains(box)) status = "已收纳：屏幕贴边";
            else if (modules.Any(other => other.Key != module.Key && box.Intersects(new(other.X, other.Y, other.Width, other.Height)))) status = "已收纳：相邻模块";
            else if (resolved.Any(r => r.Status == "已放置" && box.Intersects(r.Bounds))) status = "已收纳：装饰重叠";
            // Only placed entries get pixels, shifted from sprite-local to absolute coordinates.
            resolved.Add(new(c, box, status, status == "已放置" ? [.. pixels.Select(p => p with { X = p.X + x, Y = p.Y + y })] : []));
        }
        return resolved;
    }
    /// <summary>
    /// Frames from 13 onward use the follow-up animation. Only the one base colour is swapped, so
    /// Color 1 leaves the frame unchanged.
    /// </summary>
    internal static IReadOnlyList<PetShellGeometry.Patch> MountedFeather(Choice c, int frame) => (frame >= 13 ? PetFeatherFollowup.Feather(frame, c.Mount == Mount.Upper) : c.Mount == Mount.Upper ? PetPixelUpperAction.Feather(frame) : PetPixelAction.Feather(frame)).Select(p => p with { Color = p.Color == 0x7F9290u ? c.Color switch { 1 => 0x7F9290u, 2 => 0xC89264u, _ => 0xA89BA3u } : p.Color }).ToArray();
    internal static IReadOnlyList<PetShellGeometry.Patch> MountedDecoration(Choice c, int frame) => c.Kind != Kind.Bell ? MountedFeather(c, frame) : (IReadOnlyList<PetShellGeometry.Patch>)PetPixelBellAction.Bell(frame).Select(p => p with { Color = p.Color == 0x7F9290u ? c.Color switch { 1 => 0x7F9290u, 2 => 0xC89264u, _ => 0xA89BA3u } : p.Color }).ToArray();
    internal static IReadOnlyList<PetShellGeometry.Patch> Sprite(Kind kind, int color) {
        var p = new List<PetShellGeometry.Patch>();
        // Each logical cell becomes a 2×2-pixel patch.
        void R(int x, int y, int w, int h, uint i) => p.Add(new(x * 2, y * 2, w * 2, h * 2, i, false));
        // Bresenham line drawing that plots one cell per step, including both endpoints.
        void L(int x, int y, int xx, int yy, uint l) { int dx = Math.Abs(xx - x), sx = x < xx ? 1 : -1, dy = -Math.Abs(yy - y), sy = y < yy ? 1 : -1, e = dx + dy; while (true) { R(x, y, 1, 1, l); if (x == xx && y == yy) break; int e2 = 2 * e; if (e2 >= dy) { e += dy; x += sx; } if (e2 <= dx) { e += dx; y += sy; } } }
        var accent = color switch { 1 => 0x7F9290u, 2 => 0xC89264u, _ => 0xA89BA3u };
        switch (kind) {
            case Kind.Mouse:
                L(15, 6, 21, 6, 0xC6B387u); L(21, 6, 24, 3, 0xC6B387u);
                R(2, 3, 12, 5, 0x6F6573u); R(3, 2, 9, 5, accent); R(0, 5, 4, 2, accent); R(6, 0, 3, 3, 0xC89264u); R(2, 4, 1, 1, 0x514936u); R(0, 6, 1, 1, 0xC89264u); break;
            case Kind.Yarn: return PetPixelYarnAction.RestingBall(color);
            case Kind.Box: return PetPixelBoxAction.RestingBox(color);
            case Kind.Feather:
            case Kind.Bell:
                R(4, 0, 7, 2, 0x514936u); L(4, 1, 4, 20, 0xC6B387u); R(3, 20, 3, 2, 0xC6B387u);
                // Vane half-widths run 1,2,3,3,3,4,3,2,1,1, centred on x=4. For example, i=0 draws
                // R(3,22,3,1).
                if (kind == Kind.Feather) { for (int i = 0; i < 10; i++) { int catch_ = i < 5 ? Math.Min(i + 1, 3) : Math.Max(1, 9 - i); R(4 - catch_, 22 + i, catch_ * 2 + 1, 1, i < 5 ? accent : 0xB0B7A3u); } L(4, 22, 5, 33, 0x514936u); }
                else { R(1, 23, 7, 6, accent); R(2, 22, 5, 1, 0xC6B387u); R(0, 29, 9, 2, 0xC6B387u); R(4, 31, 2, 2, 0x514936u); }
                break;
            case Kind.Sisal:
                // Stripe pairs repeat every 3 rows from row 1 to 28. Color 0 uses a fixed tone
                // instead of the accent.
                R(0, 0, 3, 30, 0x514936u); for (int i = 1; i < 29; i += 3) { R(0, i, 3, 1, 0xC6B387u); R(1, i + 1, 2, 1, color == 0 ? 0x816E53u : accent); } break;
            case Kind.Hammock:
                L(0, 0, 4, 13, 0xC6B387u); L(42, 0, 38, 13, 0xC6B387u);
                // Each row moves right by one and narrows by two, from x=4 width 35 down to x=8
                // width 27, forming the sag.
                for (int i = 0; i < 5; i++) R(4 + i, 12 + i, 35 - i * 2, 1, accent);
                R(9, 17, 25, 2, 0x514936u); L(4, 12, 38, 12, 0xB0B7A3u); break;
        }
        return p;
    }
}
