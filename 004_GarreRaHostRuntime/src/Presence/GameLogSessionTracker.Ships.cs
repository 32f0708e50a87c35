using GarreRa.HostRuntime.Hangar;

namespace GarreRa.HostRuntime.Presence;

internal sealed partial class GameLogSessionTracker
{
    /// <summary>
    /// The names of a shared ship, looked up in the hangar's ship names; null when they know no
    /// English name for it.
    /// </summary>
    internal static GameLogShipSnapshot? FindSharedShipName(string ship)
    {
        var key = ship.Trim();
        var names = HangarShipNames.Lookup(key);
        return names.EnglishName is null
            ? null
            : new("known", key, names.EnglishName, names.ChineseName, names.TraditionalChineseName);
    }
}
