/*
 * Contract that captures game process snapshots and opens handles to listed entries.
 */
namespace GarreRa.HostRuntime.Presence;

internal interface IGameProcessSource
{
    IGameProcessSnapshot Capture();
    IGameProcessHandle Open(GameProcessEntry entry);
}
