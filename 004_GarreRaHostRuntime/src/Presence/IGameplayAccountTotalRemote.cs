/*
 * Contract that reads an account's total gameplay figure from a remote, for a bridge account
 * context.
 */
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Presence;

public interface IGameplayAccountTotalRemote
{
    Task<GameplayAccountTotal> ReadAccountTotalAsync(
        BridgeAccountContext owner,
        CancellationToken token);
}
