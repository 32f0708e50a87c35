/*
 * Extends the gameplay time-reset remote with publishing a gameplay statistics update for an
 * account, which returns a boolean.
 */
using GarreRa.Core.Profiles;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Presence;

public interface IGameplayHistoryRemote : IGameplayTimeResetRemote
{
    Task<bool> PublishGameplayStatisticsAsync(
        BridgeAccountContext owner,
        PersonalProfileGameplayStatisticsUpdateRequestContract update,
        CancellationToken token);
}
