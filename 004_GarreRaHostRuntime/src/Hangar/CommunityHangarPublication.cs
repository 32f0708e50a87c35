using GarreRa.Core.ShipMedia;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// The ships of a local hangar as a community sees them: the ships still owned, by their id, their
/// model (the hangar title) and the name the player gave them (else the title).
/// </summary>
internal static class CommunityHangarPublication
{
    internal static CommunityPublishedShip[] Build(LocalHangarSnapshot snapshot) =>
    [
        .. snapshot.Ships.Where(static ship => ship.RemovedAt is null).Select(static ship => new CommunityPublishedShip(
            ship.Id, ship.Title.Trim(), string.IsNullOrWhiteSpace(ship.Nickname) ? ship.Title.Trim() : ship.Nickname.Trim(), ship.AddedAt)),
    ];

    /// <summary>
    /// The published ships with the media of <paramref name="receipts"/>; a receipt of another
    /// account or of a ship not published throws hangar.image_not_allowed.
    /// </summary>
    internal static CommunityPublishedShip[] WithImages(LocalHangarSnapshot snapshot, string owner, IReadOnlyList<ShipMediaSummaryContract> receipts)
    {
        var ships = Build(snapshot);
        var media = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var receipt in receipts)
        {
            if (receipt.OwnerAccountId != owner || !ships.Any(ship => ship.Id == receipt.ShipInstanceId))
                throw new LocalHangarStoreException("hangar.image_not_allowed", "Unexpected upload receipt.");
            media[receipt.ShipInstanceId] = receipt.MediaId;
        }
        return [.. ships.Select(ship => media.TryGetValue(ship.Id, out var id) ? ship with { ImageMediaId = id } : ship)];
    }
}
