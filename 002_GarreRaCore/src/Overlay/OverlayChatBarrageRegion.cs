/*
 * Screen region for the chat barrage: upper, upper-middle, or full screen.
 */
namespace GarreRa.Core.Overlay;

public enum OverlayChatBarrageRegion
{
    Upper,
    UpperMiddle,
    FullScreen
}
