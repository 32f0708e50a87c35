/*
 * Contract that synchronously captures one frame of local source data for the information overlay.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayLocalSource
{
    InformationOverlayLocalSourceFrame Capture();
}
