/*
 * Which source a location code comes from: navigation target, route start, or inventory.
 */
namespace GarreRa.Core.Locations;

public enum LocationCodeSourceContract
{
    NavigationTarget,
    RouteStart,
    InventoryLocation
}
