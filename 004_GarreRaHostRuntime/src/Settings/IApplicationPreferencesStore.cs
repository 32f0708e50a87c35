/*
 * Contract that loads application preferences as a read result and saves snapshots.
 */
namespace GarreRa.HostRuntime.Settings;

internal interface IApplicationPreferencesStore
{
    ApplicationPreferencesReadResult Load();
    void Save(ApplicationPreferencesSnapshot snapshot);
}
