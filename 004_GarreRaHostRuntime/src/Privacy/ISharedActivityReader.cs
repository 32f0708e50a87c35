/*
 * Contract that reads shared activity for an account context and generation, selected by scope and
 * id strings.
 */
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Privacy;

internal interface ISharedActivityReader
{
    Task<SharedActivityRead> ReadActivityAsync(
        BridgeAccountContext owner, long generation, string scope, string id,
        CancellationToken token);
}
