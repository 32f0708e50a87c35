/*
 * Enums describing panel kinds, joined panel edges, and the kinds and materials of drawn shapes.
 */
using System;

namespace GarreRa.Desktop;

internal enum VerdictPanelKind
{
    Generic,
    Squads,
    Members,
    Chat,
    Event,
    Notice
}

/// <summary>
/// Flags can combine: Top | Bottom gives 3, a panel joined on both edges.
/// </summary>
[Flags]
internal enum VerdictPanelJoin
{
    None = 0,
    Top = 1,
    Bottom = 2
}

internal enum VerdictShapeKind
{
    Plate,
    Stroke,
    Marker
}

internal enum VerdictShapeMaterial
{
    PanelFill,
    SecondaryArmor,
    WhiteArmor,
    RedAccent,
    Clamp,
    FineArmor,
    SecondaryLine,
    Glyph,
    Inner,
    Axis,
    Seal
}
