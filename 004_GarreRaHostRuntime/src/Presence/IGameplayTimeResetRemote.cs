/*
 * Contract that reads an account's gameplay time reset state and submits a reset request; both
 * calls take a bridge account context and a cancellation token.
 */
using GarreRa.Core.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Presence;

public interface IGameplayTimeResetRemote
{
    Task<GameplayTimeResetState> ReadAsync(
        BridgeAccountContext owner,
        CancellationToken cancellation);

    Task<GameplayTimeResetResult> ResetAsync(
        BridgeAccountContext owner,
        GameplayTimeResetRequest request,
        CancellationToken cancellation);
}
