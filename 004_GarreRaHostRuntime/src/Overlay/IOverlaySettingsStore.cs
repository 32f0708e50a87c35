/*
 * Contract that loads overlay settings as a read result and saves a settings snapshot.
 */
namespace GarreRa.HostRuntime.Overlay;

internal interface IOverlaySettingsStore
{
    OverlaySettingsReadResult Load();
    void Save(OverlaySettingsSnapshot snapshot);
}
