/*
 * Holds short-lived snapshots of a friends directory so callers can page through them by an opaque
 * id. Open stores a clone of the directory and returns its first page. Read and ReadCached return
 * later pages only while the caller's owner, generation and partition match the stored ones and
 * the entry's Current callback still returns true. Every operation runs under one lock and first
 * prunes expired or no-longer-current entries. Any mismatch is reported as a retryable
 * snapshot_changed error.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Friends;

internal sealed class FriendsDirectoryPageStore
{
    private const int MaxEntries = 4;
    private const int MaxBytes = 16 * 1024 * 1024;
    private readonly TimeProvider _clock;
    private readonly object _gate;
    private readonly Dictionary<string, Entry> _entries;
    private long _order;

    public FriendsDirectoryPageStore(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _gate = new();
        _entries = new(StringComparer.Ordinal);
    }

    internal JsonElement Open(
        JsonElement directory,
        BridgeAccountContext owner,
        long generation,
        string partition,
        Func<bool> current,
        DateTimeOffset? cachedAtUtc = null)
    {
        // Size is measured on the UTF-8 JSON produced with the bridge options, and an oversize
        // snapshot fails as not retryable before the lock is taken.
        var byteCount = JsonSerializer.SerializeToUtf8Bytes(directory, BridgeProtocol.JsonOptions).Length;
        if (byteCount > MaxBytes)
        {
            throw new AccountBridgeHostException(
                "friends.snapshot_too_large",
                retryable: false,
                status: null);
        }

        lock (_gate)
        {
            Prune();
            if (!current())
            {
                throw Changed();
            }

            var id = Guid.NewGuid().ToString("N");
            // Entries expire one minute after opening, and reads never extend that. Order is an
            // increasing insertion counter, so eviction drops the oldest opened entry, not the
            // least recently read one.
            var entry = new Entry(
                directory.Clone(),
                owner,
                generation,
                partition,
                current,
                byteCount,
                _clock.GetUtcNow().AddMinutes(1),
                ++_order,
                cachedAtUtc);
            // The first page is built and Current is rechecked before any eviction, so a failure
            // here leaves existing entries untouched.
            var first = FriendsDirectoryPages.Page(entry.Directory, id, 0);
            if (!current())
            {
                throw Changed();
            }

            // This loop always ends, because with no entries the total is byteCount, already at
            // most MaxBytes. For example, with stored entries of 10 MiB (older) and 4 MiB and a
            // new 5 MiB snapshot, the total is 19 MiB, so the 10 MiB entry is removed and 9 MiB
            // remains.
            while (_entries.Count >= MaxEntries
                || _entries.Values.Sum(static entry => entry.Bytes) + byteCount > MaxBytes)
            {
                _entries.Remove(_entries.MinBy(static pair => pair.Value.Order).Key);
            }

            _entries.Add(id, entry);
            return first;
        }
    }

    internal JsonElement Read(
        string id,
        int offset,
        BridgeAccountContext owner,
        long generation,
        string partition)
        => ReadCore(id, offset, owner, generation, partition).Page;

    internal (JsonElement Page, DateTimeOffset CachedAtUtc) ReadCached(
        string id,
        int offset,
        BridgeAccountContext owner,
        long generation,
        string partition)
    {
        var (page, cachedAtUtc) = ReadCore(id, offset, owner, generation, partition);
        // Entries opened without a cache time cannot be read through this path.
        return cachedAtUtc is { } cachedAt
            ? (page, cachedAt)
            : throw Changed();
    }

    private (JsonElement Page, DateTimeOffset? CachedAtUtc) ReadCore(
        string id,
        int offset,
        BridgeAccountContext owner,
        long generation,
        string partition)
    {
        lock (_gate)
        {
            Prune();
            if (!_entries.TryGetValue(id, out var entry) || entry.Owner != owner
                || entry.Generation != generation || entry.Partition != partition
                || !entry.Current())
            {
                throw Changed();
            }

            var page = FriendsDirectoryPages.Page(entry.Directory, id, offset);
            // Current can change while the page is built, so it is checked again and a stale entry
            // is dropped at once.
            if (!entry.Current())
            {
                _entries.Remove(id);
                throw Changed();
            }

            return (page, entry.CachedAtUtc);
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    private void Prune()
    {
        // Keys are copied to an array first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var expired in _entries
                     .Where(pair => pair.Value.Expires <= _clock.GetUtcNow()
                         || !pair.Value.Current())
                     .Select(static pair => pair.Key)
                     .ToArray())
        {
            _entries.Remove(expired);
        }
    }

    private static AccountBridgeHostException Changed() => new(
        "friends.snapshot_changed",
        retryable: true,
        status: null);

    private sealed record Entry(
        JsonElement Directory,
        BridgeAccountContext Owner,
        long Generation,
        string Partition,
        Func<bool> Current,
        int Bytes,
        DateTimeOffset Expires,
        long Order,
        DateTimeOffset? CachedAtUtc);
}
