/*
 * Lists the playback actions that a live appearance preview can perform.
 */
namespace GarreRa.HostRuntime.Overlay;

public enum OverlayAppearancePreviewPlayback
{
    NoticeShow,
    NoticeHide,
    EventAdd,
    EventHide,
    EventSequence,
    Barrage,
    Stop,
    Transition
}
