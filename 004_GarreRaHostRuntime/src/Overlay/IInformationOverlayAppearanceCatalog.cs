/*
 * Contract that lists the information overlay appearance profiles available to callers.
 */
namespace GarreRa.HostRuntime.Overlay;

public interface IInformationOverlayAppearanceCatalog
{
    IReadOnlyList<InformationOverlayAppearanceProfile> GetAppearances();
}
