/*
 * String keys naming panel decoration modules; as const fields they are copied into calling code
 * at compile time. Fill and Join hold "PanelFill" and "PanelJoin", not their field names.
 */
using System;

namespace GarreRa.Desktop;

internal static class VerdictModuleIds
{
    public const String Fill = "PanelFill";
    public const String Header = "Header";
    public const String TopFrame = "TopFrame";
    public const String TopRightArmor = "TopRightArmor";
    public const String LeftRail = "LeftRail";
    public const String RightRail = "RightRail";
    public const String BottomFrame = "BottomFrame";
    public const String Signature = "Signature";
    public const String InnerFrame = "InnerFrame";
    public const String ContentGuide = "ContentGuide";
    public const String Join = "PanelJoin";
}
