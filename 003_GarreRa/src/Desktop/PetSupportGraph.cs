/*
 * Builds the list of ledges an idle pet can stand on, from the modules that support rails. It
 * first keeps only the seams where two rail modules stack exactly. It then visits each rail module
 * in ordinal key order, once for its top edge and once for its bottom edge. A bottom edge over a
 * seam becomes the top edge of the module below. Edges that reach the same shared ledge merge into
 * one node, and the result is sorted by floor.
 */
namespace GarreRa.Desktop;

/// <summary>Resolves bounded module-owned ledges.</summary>
internal static class PetSupportGraph
{
    /// <summary>Deterministic topology and space cache.</summary>
    internal sealed record Node(string Module, bool Upper, int Epoch, PetIdleSpace Space, IReadOnlyList<string> Owners);
    internal static IReadOnlyList<Node> Resolve(int epoch, IReadOnlyList<PetShellGeometry.Module> modules, IReadOnlyList<PetDecorationLayout.Resolved> props, PetDecorationLayout.Box screen, IReadOnlyList<PetDecorationLayout.Box> content)
    {
        // A non-positive epoch yields no nodes.
        if (epoch <= 0) return [];
        // A seam counts only when the upper module's bottom equals the lower module's top, with
        // the same X and the same width.
        var seams = PetShellGeometry.Seams(modules).Where(s => PetConnectedBeam.SupportsRail(s.Upper) && PetConnectedBeam.SupportsRail(s.Lower) && s.Upper.Y + s.Upper.Height == s.Lower.Y && s.Upper.X == s.Lower.X && s.Upper.Width == s.Lower.Width).ToArray();
        var nodes = new Dictionary<(string Module, bool Upper), Node>();
        foreach (var module in modules.Where(PetConnectedBeam.SupportsRail).OrderBy(m => m.Key, StringComparer.Ordinal))
        foreach (var upper in new[] { true, false })
        {
            var moduleKey = module.Key;
            var coincident = upper;
            var join = PetShellGeometry.ResolveJoin(module, modules);
            // A top edge joined to another module is skipped unless a seam names this module as
            // its lower side.
            if (upper && (join & PetShellGeometry.Join.Top) != 0 && !seams.Any(s => s.Lower.Key == moduleKey)) continue;
            if (!upper && (join & PetShellGeometry.Join.Bottom) != 0 && !seams.Any(s => s.Upper.Key == moduleKey)) continue;
            if (!upper)
            {
                var seam = seams.FirstOrDefault(s => s.Upper.Key == moduleKey);
                // If a seam matches, this bottom edge is treated as the top edge of the module
                // below it.
                if (seam.Lower.Key is not null) { moduleKey = seam.Lower.Key; coincident = true; }
            }
            var owners = PetConnectedBeam.Resolve(moduleKey, modules, coincident);
            if (owners.Count == 0) continue;
            // Shared edges are keyed by the ordinally smallest owner, so the same ledge reached
            // from different modules gets one key, and the check below keeps only the first.
            if (coincident) moduleKey = owners.Select(m => m.Key).Order(StringComparer.Ordinal).First();
            if (nodes.ContainsKey((moduleKey, coincident))) continue;
            var space = PetIdleSpace.Resolve(moduleKey, modules, props, screen, content, coincident);
            // Ledges with no usable places are dropped.
            if (space.Places.Count == 0) continue;
            nodes[(moduleKey, coincident)] = new Node(moduleKey, coincident, epoch, space, owners.Select(m => m.Key).Order(StringComparer.Ordinal).ToArray());
        }
        // Nodes are ordered by floor, then by module key, with top edges before bottom edges.
        return nodes.Values.OrderBy(n => n.Space.Floor).ThenBy(n => n.Module, StringComparer.Ordinal).ThenByDescending(n => n.Upper).ToArray();
    }
}
