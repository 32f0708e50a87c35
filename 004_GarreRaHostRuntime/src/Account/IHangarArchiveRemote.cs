/*
 * Reads, writes and deletes a remote hangar archive for an owner context at a given generation.
 * Supports lets a caller check availability before calling these.
 */
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

public interface IHangarArchiveRemote
{
    bool Supports(
        BridgeAccountContext owner,
        long generation);

    Task<Auth.HangarArchiveReadResult> ReadArchiveAsync(
        BridgeAccountContext owner,
        long generation,
        CancellationToken token);

    Task<Auth.HangarArchiveWriteResult> WriteArchiveAsync(
        BridgeAccountContext owner,
        long generation,
        long expectedRevision,
        byte[] archiveJson,
        CancellationToken token);

    Task<Auth.HangarArchiveWriteResult> DeleteArchiveAsync(
        BridgeAccountContext owner,
        long generation,
        CancellationToken token);
}
