/*
 * Lease for one offline organization read, holding its owner, id, epochs and a semaphore.
 * TryComplete returns true for its first caller only, after which IsActive is false.
 */
using System;
using System.Threading;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;
internal sealed class OfflineOrganizationReadLease(
    BridgeAccountContext owner, string id, string epoch, Semaphore signal, string imageEpoch = null) : IDisposable
{
    readonly Semaphore _signal = signal;
    int _completed;
    internal BridgeAccountContext Owner { get; } = owner;
    internal string Id { get; } = id;
    internal string Epoch { get; } = epoch;
    internal string ImageEpoch { get; } = imageEpoch;
    internal bool IsActive => Volatile.Read(ref _completed) == 0;

    internal bool TryComplete() => Interlocked.Exchange(ref _completed, 1) == 0;
    /// <summary>
    /// Completing the lease does not dispose the semaphore; only Dispose does.
    /// </summary>
    public void Dispose() => _signal.Dispose();
}
