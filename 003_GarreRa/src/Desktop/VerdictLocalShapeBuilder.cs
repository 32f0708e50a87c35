using System.Numerics;

namespace GarreRa.Desktop;

/// <summary>Collects a module's shapes in slot-local points and builds the module instance placed at the slot.</summary>
internal sealed class VerdictLocalShapeBuilder(string moduleId, VerdictRect slot)
{
    private readonly List<VerdictShape> _shapes = [];

    internal void Plate(string id, VerdictShapeMaterial material, params Vector2[] points) =>
        _shapes.Add(new VerdictShape(moduleId + "/" + id, VerdictShapeKind.Plate, material, points));

    internal VerdictModuleInstance Build(VerdictRect bounds, IReadOnlyList<VerdictModulePort>? ports = null) =>
        new(moduleId, new Vector2(slot.Left, slot.Top), bounds, _shapes.ToArray(), ports ?? [], []);
}

/// <summary>The named ports where verdict modules meet.</summary>
internal static class VerdictPorts
{
    internal static readonly VerdictPortId TopRightBeamIn = new("top-right.beam-in");
    internal static readonly VerdictPortId TopRightRailOut = new("top-right.rail-out");
}
