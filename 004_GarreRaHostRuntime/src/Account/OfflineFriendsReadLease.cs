/*
 * Tracks one offline friends read: it holds a semaphore, a delegate that says whether the read is
 * still current, and an optional display snapshot. Finish returns true for its first caller only,
 * and the first Dispose drops the snapshot and disposes the semaphore. The records below carry the
 * cached friends view, and an organization image read's owner and epoch.
 */
using System;

namespace GarreRa.HostRuntime.Account;
internal sealed class OfflineFriendsReadLease : IDisposable
{
    readonly System.Threading.Semaphore _signal;
    readonly Func<bool> _isCurrent;
    OfflineFriendsDisplay _display;
    /// <summary>
    /// Each flag goes from 0 to 1 by atomic exchange, so Finish and Dispose each act only once
    /// across threads.
    /// </summary>
    int _finished;
    int _disposed;
    public OfflineFriendsReadLease(GarreRa.NativeBridge.BridgeAccountContext owner, GarreRa.NativeBridge.BridgeAccountContext storageOwner,
        string id, string epoch, System.Threading.Semaphore signal, Func<bool> current, OfflineFriendsDisplay display = null)
    {
        _signal = signal;
        _isCurrent = current;
        Owner = owner;
        StorageOwner = storageOwner;
        Epoch = epoch;
        Id = id;
        _display = display;
    }
    internal GarreRa.NativeBridge.BridgeAccountContext Owner
    {
        get;
    }
    internal GarreRa.NativeBridge.BridgeAccountContext StorageOwner
    {
        get;
    }
    internal string Epoch
    {
        get;
    }
    internal string Id
    {
        get;
    }
    internal OfflineFriendsDisplay Display => _display;

    /// <summary>
    /// The disposal flag is checked first, so once the lease is disposed the delegate is not called
    /// and Current is false.
    /// </summary>
    internal bool Current => System.Threading.Volatile.Read(ref _disposed) == 0 && _isCurrent();
    internal bool Finish() => System.Threading.Interlocked.Exchange(ref _finished, value: 1) == 0;
    public void Dispose()
    {
        if (System.Threading.Interlocked.Exchange(ref _disposed, value: 1) == 0)
        {
            _display = null;
            _signal.Dispose();
        }
    }
}
internal sealed record OfflineFriendsDisplay(
    GarreRa.HostRuntime.Friends.FriendsView Directory, DateTimeOffset CachedAtUtc, string Version,
    GarreRa.NativeBridge.BridgeAccountContext StorageOwner, string Epoch);
internal sealed record OfflineOrganizationImageRead(GarreRa.NativeBridge.BridgeAccountContext Owner, string Epoch);
