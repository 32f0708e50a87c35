/*
 * Contract that receives each update to the information overlay's direct unread state.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayDirectUnreadSink
{
    void UpdateDirectUnread(InformationOverlayDirectUnread unread);
}
