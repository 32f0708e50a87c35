namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay usage of a host that draws no overlay (the overlay windows are part of the Windows
/// desktop part): the overlay is never open and is used for no time.
/// </summary>
internal sealed class ClosedOverlayUsageMeter : IInformationOverlayUsageMeter
{
    public bool IsOverlayOpen => false;

    public long TakeOpenSeconds() => 0;
}
