/*
 * Kinds of scene an information overlay can show: fleet or party room.
 */
namespace GarreRa.Core.Overlay;

public enum InformationOverlaySceneKind
{
    Fleet,
    PartyRoom
}
