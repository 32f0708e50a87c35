/*
 * Where overlay information originates: local, party room, fleet, or community.
 */
namespace GarreRa.Core.Overlay;

public enum InformationOverlaySourceKind
{
    Local,
    PartyRoom,
    Fleet,
    Community
}
