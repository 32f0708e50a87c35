/*
 * Contract that raises an event carrying each published overlay runtime snapshot to subscribers.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayRuntimeStateSource
{
    event Action<InformationOverlayRuntimeSnapshot> StateChanged;
}
