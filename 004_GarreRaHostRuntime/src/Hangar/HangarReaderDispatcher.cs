using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// Read-only views of a local hangar snapshot for the bridge.
/// </summary>
internal static class HangarReaderDispatcher
{
    /// <summary>Ships per inventory page.</summary>
    internal const int PageSize = 100;

    /// <summary>
    /// One page of the snapshot's ships (or former ships) from offset, in the archive's projection,
    /// so image and crop fields stay local. An offset at or past the end gives an empty page.
    /// </summary>
    internal static BridgeDispatchBatch InventoryView(
        BridgeEnvelope request,
        LocalHangarSnapshot hangar,
        int offset,
        bool former)
    {
        var document = HangarArchive.FromSnapshot(hangar);
        var ships = former ? document.FormerShips ?? [] : document.Ships;
        return new(
            BridgeEnvelope.Response(request, new
            {
                schemaVersion = 1,
                inventoryRevision = hangar.Revision,
                offset,
                total = ships.Count,
                ships = ships.Skip(offset).Take(PageSize).ToArray(),
            }),
            []);
    }
}
