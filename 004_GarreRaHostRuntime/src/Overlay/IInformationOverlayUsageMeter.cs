/*
 * Contract that reports whether the overlay is open and takes a count of open seconds.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayUsageMeter
{
    bool IsOverlayOpen { get; }
    long TakeOpenSeconds();
}
