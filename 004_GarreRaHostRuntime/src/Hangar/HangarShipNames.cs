using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// Ship names as the front end shows them.
/// </summary>
internal static partial class HangarShipNames
{
    /// <summary>
    /// A profile ship as shown on a profile: its code, its name (the code when it has none) and
    /// its count.
    /// </summary>
    internal static object PresentProfile(PersonalProfileHangarShipContract ship) => new
    {
        code = ship.Code,
        name = string.IsNullOrWhiteSpace(ship.Name) ? ship.Code : ship.Name.Trim(),
        count = ship.Count,
    };
}
