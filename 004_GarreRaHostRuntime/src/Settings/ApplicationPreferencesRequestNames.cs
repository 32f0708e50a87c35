/*
 * Request name strings for getting and updating application preferences.
 */
namespace GarreRa.HostRuntime.Settings;

internal static class ApplicationPreferencesRequestNames
{
    internal const string Get = "applicationPreferences.get";
    internal const string Update = "applicationPreferences.update";
}
