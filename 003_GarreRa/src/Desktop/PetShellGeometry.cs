/*
 * Models how rectangular pet shells touch one another and draws one shell as a list of coloured
 * rectangles. ResolveJoin compares a module with every other module of a different key and sets a
 * side flag when position and size match within 0.01. StandingFloor and Build both act on those
 * flags. Build plans on a half-resolution grid, doubles each rectangle on output, and appends
 * patches in paint order so later ones cover earlier ones.
 */
namespace GarreRa.Desktop;

/// <summary>Pure adjacency/seam model for multiple pet shells.</summary>
internal static class PetShellGeometry
{
    internal readonly record struct Module(string Key, float X, float Y, float Width, float Height);
    internal readonly record struct Seam(Module Upper, Module Lower, float Floor);

    /// <summary>
    /// Mirrors the offset from the right edge when right is set: width 400, x 10 and itemWidth 50
    /// give 340; otherwise x is returned unchanged.
    /// </summary>
    internal static float DockX(float width, float x, float itemWidth, bool right)
        => right ? width - x - itemWidth : x;

    /// <summary>
    /// Compares every ordered pair, so the cost is quadratic. The pair counts when both have the
    /// same X and width and a's bottom meets b's top; a becomes Upper and the floor sits 2 above
    /// the lower top. Modules that share a key never pair.
    /// </summary>
    internal static IReadOnlyList<Seam> Seams(IReadOnlyList<Module> modules)
        => modules.SelectMany(a => modules.Where(b =>
            b.Key != a.Key &&
            MathF.Abs(a.X - b.X) < .01f &&
            MathF.Abs(a.Width - b.Width) < .01f &&
            MathF.Abs((a.Y + a.Height) - b.Y) < .01f)
          .Select(b => new Seam(a, b, b.Y - 2f))).ToArray();

    /// <summary>
    /// An upper standing floor is the module top, raised 2 when something sits above it. A lower
    /// one is the bottom minus 2 when joined below, else minus 18: Y 100 and Height 80,
    /// freestanding, gives 162.
    /// </summary>
    internal static float StandingFloor(Module module, IReadOnlyList<Module> modules, bool upper)
    {
        var join = ResolveJoin(module, modules);
        return upper
            ? module.Y - ((join & Join.Top) != 0 ? 2f : 0f)
            : module.Y + module.Height - ((join & Join.Bottom) != 0 ? 2f : 18f);
    }

    [Flags]
    internal enum Join
    {
        None = 0,
        Top = 1,
        Bottom = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3
    }

    internal record struct Patch(
        float X,
        float Y,
        float Width,
        float Height,
        uint Color,
        bool Background = false);

    /// <summary>
    /// Top means another module of equal X and width ends exactly where this one starts, so it lies
    /// above. Flags add up across all neighbours, and a neighbour that matches only in part sets
    /// nothing.
    /// </summary>
    internal static Join ResolveJoin(Module a, IReadOnlyList<Module> modules)
    {
        bool Near(float e, float f) => MathF.Abs(e - f) < .01f;
        var join = Join.None;
        foreach (var b in modules)
        {
            if (a.Key == b.Key)
            {
                continue;
            }

            if (Near(a.X, b.X) && Near(a.Width, b.Width))
            {
                if (Near(a.Y, b.Y + b.Height))
                {
                    join |= Join.Top;
                }

                if (Near(a.Y + a.Height, b.Y))
                {
                    join |= Join.Bottom;
                }
            }

            if (Near(a.Y, b.Y) && Near(a.Height, b.Height))
            {
                if (Near(a.X, b.X + b.Width))
                {
                    join |= Join.Left;
                }

                if (Near(a.X + a.Width, b.X))
                {
                    join |= Join.Right;
                }
            }
        }

        return join;
    }

    /// <summary>Closed frame at half resolution; joined sides are left open.</summary>
    internal static IReadOnlyList<Patch> Build(
        float width,
        float height,
        Join join = Join.None)
    {
        // NaN and infinities fail IsFinite; anything under 208 by 72 yields no patches at all.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width < 104f * 2f || height < 36f * 2f)
        {
            return Array.Empty<Patch>();
        }

        bool Site(Join side) => (join & side) != 0;
        // Sides are in half units; a freestanding side is inset 2 (bottom 6), a joined side runs
        // to the edge. Width 300 gives right = 150 - 2 = 148.
        var left = Site(Join.Left) ? 0f : 2f;
        var top = Site(Join.Top) ? 0f : 2f;
        var right = MathF.Floor(width / 2f) - (Site(Join.Right) ? 0f : 2f);
        var bottom = MathF.Floor(height / 2f) - (Site(Join.Bottom) ? 0f : 6f);
        var result = new List<Patch>();

        void Rect(float x, float y, float w, float h, uint color, bool background = false)
        {
            // Each rectangle is clipped to the half-size bounds and to zero, dropped if empty,
            // then scaled by 2, so overhanging lips are trimmed rather than drawn outside.
            var r = Math.Min(MathF.Floor(width / 2f), x + w);
            var bottomD = Math.Min(MathF.Floor(height / 2f), y + h);
            x = Math.Max(0f, x); y = Math.Max(0f, y);
            if (r > x && bottomD > y)
            {
                result.Add(new Patch(x * 2f, y * 2f, (r - x) * 2f, (bottomD - y) * 2f, color, background));
            }
        }

        // Outer stroke, then the recessed interior as background. A side shared
        // with another shell runs through to the edge.
        Rect(left, top, right - left, bottom - top, 0x514936, true);
        // The interior insets 3 on free sides and 4 on a free top, leaving the outer stroke as a
        // border.
        var innerLeft = Site(Join.Left) ? left : left + 3f;
        var innerRight = Site(Join.Right) ? right : right - 3f;
        var innerTop = Site(Join.Top) ? top : top + 4f;
        var innerBottom = Site(Join.Bottom) ? bottom : bottom - 3f;
        Rect(innerLeft, innerTop, innerRight - innerLeft, innerBottom - innerTop, 0x202C2C, true);

        // 3 px recessed side walls only on freestanding compact edges.
        if (!Site(Join.Top))
        {
            Rect(left + 4f, top + 5f, right - left - 8f, 1f, 0x293735);
        }
        if (!Site(Join.Left))
        {
            Rect(left, top, 3f, bottom - top, 0x816E53);
        }

        if (!Site(Join.Right))
        {
            Rect(right - 3f, top, 3f, bottom - top, 0x816E53);
        }

        // Upper lip with a bright crest on a freestanding top edge.
        if (!Site(Join.Top))
        {
            Rect(left - 2, top - 1, right - left + 4f, 5f, 0x816E53);
            Rect(left - 1, top - 2, right - left + 2f, 2f, 0xB69B70);
            Rect(left, top + 3f, right - left, 1f, 0x514936);
            Rect(left + 9f, top + 1f, 28f, 1f, 0xB69B70);
            Rect(right - 29f, top + 1f, 20f, 1f, 0x514936);
        }


        // Lower lip with corner caps on freestanding ends; a joined end
        // flows into its neighbour.
        if (!Site(Join.Bottom))
        {
            Rect(left - 2, bottom - 3f, right - left + 4f, 5f, 0x816E53);
            Rect(left - 1, bottom - 4f, right - left + 2f, 1f, 0xB69B70);
            Rect(left, bottom + 2f, right - left, 1f, 0x514936);
            if (!Site(Join.Left))
            {
                Rect(left + 4f, bottom + 3f, 5f, 3f, 0x514936);
            }

            if (!Site(Join.Right))
            {
                Rect(right - 9f, bottom + 3f, 5f, 3f, 0x514936);
            }
            // Starts 17 in and is 64 shorter than the span, so it stops 47 before the right side.
            Rect(left + 17f, bottom, right - left - 64f, 1f, 0x514936);
        }

        // Side markers only on freestanding edges; joined faces stay plain.
        foreach (var edge in new[] { Join.Left, Join.Right })
        {
            if (!Site(edge))
            {
                // The marker sits one unit inside the left wall, or two in from the right bound so
                // its one-unit width stays inside the wall.
                var x = edge == Join.Left ? left + 1f : right - 2f;
                if (!Site(Join.Top))
                {
                    Rect(x, top + 7f, 1f, 2f, 0xB69B70);
                }

                if (!Site(Join.Bottom))
                {
                    Rect(x, bottom - 9f, 1f, 2f, 0xB69B70);
                }
            }
        }

        // List order is paint order, so callers must draw patches first to last.
        return result;
    }
}
