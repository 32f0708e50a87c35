namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// One read of the local hangar. Revision 0 with no SavedAt is a hangar never saved; Partial marks
/// an inventory scan that did not finish; FormerShips holds ships no longer owned, and
/// InventorySavedAt the time of the last inventory scan when it differs from SavedAt.
/// </summary>
public sealed record LocalHangarSnapshot(
    long Revision,
    DateTimeOffset? SavedAt,
    bool Partial,
    IReadOnlyList<LocalHangarShip> Ships,
    IReadOnlyList<LocalHangarShip>? FormerShips = null,
    DateTimeOffset? InventorySavedAt = null);
