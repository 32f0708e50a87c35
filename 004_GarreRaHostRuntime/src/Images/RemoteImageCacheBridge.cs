/*
 * Serves a chunked request/response protocol for reading cached remote images out of an offline
 * account store and for writing new ones back. Each transfer is keyed by a 64-character lowercase
 * hex key and addressed by a random per-transfer token. DispatchAsync admits at most eight waiting
 * or running callers, runs them one at a time through a single-slot semaphore, and executes
 * DispatchCore on the thread pool. DispatchCore checks the envelope and its exact payload fields,
 * expires stale transfers, confirms the owner is still current, and routes to open, read, write,
 * commit, reject or close. Buffered bytes across all transfers share a 16 MiB budget, and
 * retirement drops every transfer and zeroes its buffers.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Images;

internal sealed class RemoteImageCacheBridge(
    OfflineAccountStore store,
    Func<RemoteImageCacheOwner?> owner,
    TimeProvider? time = null) : IBridgeRequestDispatcher, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// This is the most bytes one read returns and one append accepts. The same value also bounds
    /// the base64 text an append may carry.
    /// </summary>
    internal const int ChunkBytes = 256 * 1024;
    /// <summary>
    /// This budget is shared by every transfer's Download and Upload buffers and tracked in
    /// _heldBytes. Open and BeginWrite answer busy when adding their bytes would exceed it.
    /// </summary>
    private const int HeldByteLimit = 16 * 1024 * 1024;

    /// <summary>
    /// Holds the state behind one cache token. Download holds the body found by open, and Upload
    /// holds the buffer declared by beginWrite. The two offsets force reads and appends to arrive
    /// strictly in order. Created is a TimeProvider timestamp, used for the 30-second expiry.
    /// </summary>
    private sealed class Transfer(
        RemoteImageCacheOwner owner,
        RemoteImageReadLease lease,
        string key,
        long created)
    {
        internal byte[]? Download;
        internal byte[]? Upload;
        internal int ReadOffset;
        internal int WriteOffset;
        internal string? UploadSha256;
        internal RemoteImageDiskValue? Metadata;
        internal RemoteImageCacheOwner Owner { get; } = owner;
        internal RemoteImageReadLease Lease { get; } = lease;
        internal string Key { get; } = key;
        internal long Created { get; } = created;
    }

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly AsyncWorkRetirement _work = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This is a plain Dictionary. DispatchCore touches it only while holding _gate, and RetireCore
    /// touches it only after _work.Close has been awaited.
    /// </summary>
    private readonly Dictionary<string, Transfer> _transfers = new(StringComparer.Ordinal);
    private readonly object _retireGate = new();
    private Task? _retirement;
    /// <summary>
    /// Counts callers from admission until they finish, including the one that is running.
    /// </summary>
    private int _queued;
    private int _heldBytes;
    /// <summary>
    /// The accessors discard subscribers, so this dispatcher raises no events.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady
    {
        add { }
        remove { }
    }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken cancellationToken = default)
    {
        AsyncWorkRetirement.Lease? work;
        try
        {
            // A null lease means no new work is accepted and is reported as unavailable.
            // Cancellation while entering is answered with a cancelled response instead.
            work = _work.Enter(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return new(BridgeEnvelope.CancelledResponse(request), []);
        }

        if (work is null) return Error(request, "imageCache.unavailable");
        using (work)
        {
            // The counter is incremented before the check. With eight callers already counted, the
            // ninth reaches 9, undoes its increment and gets busy.
            if (Interlocked.Increment(ref _queued) > 8)
            {
                Interlocked.Decrement(ref _queued);
                return Error(request, "imageCache.busy");
            }

            // Tracks whether the semaphore was acquired, so the finally block releases it only
            // then; a cancelled WaitAsync must not release.
            var entered = false;
            try
            {
                await _gate.WaitAsync(work.Token).ConfigureAwait(false);
                entered = true;
                // The account store reads must not run on the caller's thread.
                return await Task.Run(
                    () => DispatchCore(request, work.Token),
                    work.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return new(BridgeEnvelope.CancelledResponse(request), []);
            }
            catch (BridgeProtocolException)
            {
                return Error(request, "imageCache.invalid_request");
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or CryptographicException
                or System.Text.Json.JsonException or ArgumentException or InvalidOperationException
                or KeyNotFoundException or FormatException or OverflowException)
            {
                // JsonElement getters throw InvalidOperationException or FormatException on a
                // wrong kind or range, so malformed field values end here as unavailable.
                // Exception types outside this list propagate to the caller.
                return Error(request, "imageCache.unavailable");
            }
            finally
            {
                if (entered) _gate.Release();
                Interlocked.Decrement(ref _queued);
            }
        }
    }

    private BridgeDispatchBatch DispatchCore(BridgeEnvelope request, CancellationToken token)
    {
        BridgeEnvelopeValidator.ValidateWireShape(request);
        BridgeEnvelopeValidator.RequireCurrentVersion(request);
        // Only plain requests without account context, with one of the seven known names and an
        // object payload, go further.
        if (request.MessageType != "request" || request.AccountContext is not null
            || !Requests.Contains(request.Name, StringComparer.Ordinal)
            || request.Payload.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return Error(request, "imageCache.invalid_request");
        }

        var properties = request.Payload.EnumerateObject().Select(property => property.Name).ToArray();
        // Commit, reject and close accept only schemaVersion and cacheToken.
        var allowed = request.Name == "imageCache.open"
            ? (string[])["schemaVersion", "key", "kind"]
            : request.Name == "imageCache.read"
                ? (string[])["schemaVersion", "cacheToken", "offset"]
                : request.Name is "imageCache.beginWrite"
                    ? (string[])["schemaVersion", "cacheToken", "length", "sha256", "storedAtMs", "freshUntilMs", "maxAgeSeconds", "noCache", "mustRevalidate", "etag", "validatorTarget"]
                    : request.Name == "imageCache.append"
                        ? (string[])["schemaVersion", "cacheToken", "offset", "chunk"]
                        : (string[])["schemaVersion", "cacheToken"];
        // Equal count, no duplicates and no names outside the allowed list together require
        // exactly the allowed set. schemaVersion must be 1.
        if (properties.Length != allowed.Length || properties.Distinct(StringComparer.Ordinal).Count() != properties.Length
            || properties.Except(allowed, StringComparer.Ordinal).Any()
            || request.Payload.GetProperty("schemaVersion").GetInt32() != 1)
        {
            return Error(request, "imageCache.invalid_request");
        }

        // This sweep runs before every request. Transfers older than 30 seconds, or whose owner is
        // no longer current, are dropped and their bytes freed. ToArray keeps Drop from changing
        // the dictionary while it is being enumerated.
        foreach (var key in _transfers.Where(row =>
                     _time.GetElapsedTime(row.Value.Created) >= TimeSpan.FromSeconds(30)
                     || !row.Value.Owner.Current()).Select(row => row.Key).ToArray()) Drop(key);
        var current = owner();
        // This fence is checked again after each store call, because cancellation, retirement or
        // an owner change can happen in between.
        bool CurrentFenced() => !token.IsCancellationRequested && !_work.IsClosed && current is not null
            && current.Current();
        // The owner's generation must match the request's SessionGeneration, and the owner needs
        // either a selection or an offline revision.
        if (!CurrentFenced() || current?.Generation != request.SessionGeneration
            || current.Selected is null && current.OfflineRevision is null) return Error(request, "imageCache.unavailable");
        if (request.Name == "imageCache.open") return Open(request, current, CurrentFenced);

        var cacheTokenText = request.Payload.GetProperty("cacheToken").GetString();
        // The token must be 32 hex digits in "N" form and must name a live transfer.
        if (cacheTokenText is null || !Guid.TryParseExact(cacheTokenText, "N", out _)
            || !_transfers.TryGetValue(cacheTokenText, out var transfer))
        {
            return Error(request, "imageCache.unavailable");
        }

        if (request.Name == "imageCache.close")
        {
            Drop(cacheTokenText);
            return Ok(request, new { schemaVersion = 1, state = "closed" });
        }

        // A transfer stays usable only while the owner still has the generation, selection and
        // offline revision it was opened with, and while the store still accepts its lease.
        bool Current()
        {
            return CurrentFenced() && transfer.Owner.Current() && transfer.Owner.Generation == current.Generation
                   && transfer.Owner.Selected == current.Selected
                   && transfer.Owner.OfflineRevision == current.OfflineRevision
                   && store.IsRemoteImageReadCurrent(transfer.Lease, CurrentFenced);
        }

        if (!Current())
        {
            Drop(cacheTokenText);
            return Error(request, "imageCache.unavailable");
        }

        BridgeDispatchBatch response;
        switch (request.Name)
        {
            case "imageCache.read":
                response = ReadChunk(request, cacheTokenText, transfer);
                break;
            case "imageCache.beginWrite":
                response = BeginWrite(request, transfer);
                break;
            case "imageCache.append":
                response = Append(request, transfer);
                break;
            case "imageCache.commit":
                response = Commit(request, cacheTokenText, transfer, Current);
                break;
            case "imageCache.reject":
                // Reject is refused for leases taken under an offline revision. Otherwise the
                // finally block drops the transfer whether removal reports removed, reports
                // superseded or throws.
                if (transfer.Lease.OfflineRevision is not null) return Error(request, "imageCache.unavailable");
                try
                {
                    var rejected = store.RemoveRemoteImage(transfer.Lease, transfer.Key, Current);
                    response = Ok(request, new { schemaVersion = 1, state = rejected ? "removed" : "superseded" });
                }
                finally
                {
                    Drop(cacheTokenText);
                }
                break;
            default:
                Drop(cacheTokenText);
                response = Ok(request, new { schemaVersion = 1, state = "closed" });
                break;
        }

        // Currency is checked on both sides of the owner's Verify callback. If anything changed
        // during the operation, the prepared response is replaced by unavailable and the transfer
        // is dropped.
        if (!Current() || current.Verify?.Invoke() == false || !Current())
        {
            Drop(cacheTokenText);
            return Error(request, "imageCache.unavailable");
        }

        return response;
    }

    private BridgeDispatchBatch Open(
        BridgeEnvelope request,
        RemoteImageCacheOwner current,
        Func<bool> valid)
    {
        var payload = request.Payload;
        var key = payload.GetProperty("key").GetString();
        var kind = payload.GetProperty("kind").GetString();
        // The key must pass Hash, meaning exactly 64 lowercase hex characters, and kind must be
        // one of the four listed values.
        if (!Hash(key) || kind is not ("avatar" or "ship" or "organization" or "other"))
        {
            return Error(request, "imageCache.invalid_request");
        }

        // At most 64 transfers may be open at once.
        if (_transfers.Count >= 64) return Error(request, "imageCache.busy");
        var lease = store.CaptureRemoteImageRead(current.Selected!, current.OfflineRevision, kind!, valid);
        if (lease is null) return Error(request, "imageCache.unavailable");

        var value = store.ReadRemoteImage(lease, key!, valid);
        if (!valid()) return Error(request, "imageCache.unavailable");
        // For example, with 15 MiB already held, a 2 MiB body would exceed 16 MiB, so open returns
        // busy and creates no transfer.
        if (_heldBytes + (value?.Body.Length ?? 0) > HeldByteLimit) return Error(request, "imageCache.busy");

        var token = Guid.NewGuid().ToString("N");
        _transfers.Add(token,
            new(current, lease, key!, _time.GetTimestamp()) { Download = value?.Body, Metadata = value is null ? null : value with { Body = [] } });
        _heldBytes += value?.Body.Length ?? 0;
        // A miss answers with length 0 and null fields. A hit includes the lowercase hex SHA-256
        // of the body, so the caller can check the bytes it reads.
        var response = Ok(request, new
        {
            schemaVersion = 1,
            state = value is null ? "miss" : "ready",
            cacheToken = token,
            length = value?.Body.Length ?? 0,
            sha256 = value is null ? null : Convert.ToHexString(SHA256.HashData(value.Body)).ToLowerInvariant(),
            storedAtMs = value?.StoredAtUtc.ToUnixTimeMilliseconds(),
            freshUntilMs = value?.FreshUntilUtc.ToUnixTimeMilliseconds(),
            maxAgeSeconds = value?.MaxAgeSeconds,
            noCache = value?.NoCache,
            mustRevalidate = value?.MustRevalidate,
            etag = value?.ETag,
            validatorTarget = value?.ValidatorTarget
        });
        // Validity is checked again after the response is built. On failure the token is dropped,
        // which releases the held bytes.
        if (!valid() || current.Verify?.Invoke() == false || !store.IsRemoteImageReadCurrent(lease, valid))
        {
            Drop(token);
            return Error(request, "imageCache.unavailable");
        }

        return response;
    }

    private BridgeDispatchBatch ReadChunk(BridgeEnvelope request, string id, Transfer transfer)
    {
        var offset = request.Payload.GetProperty("offset").GetInt32();
        var bytes = transfer.Download;
        // Reads must continue exactly at ReadOffset. A miss has no Download, and after the last
        // chunk Download is cleared, so any further read is invalid.
        if (bytes is null || offset != transfer.ReadOffset || offset < 0 || offset >= bytes.Length)
        {
            return Error(request, "imageCache.invalid_request");
        }

        // For a 600,000-byte body, reads at offsets 0 and 262,144 each return 262,144 bytes. The
        // read at 524,288 returns 75,712 bytes and sets done.
        var count = Math.Min(ChunkBytes, bytes.Length - offset);
        var chunk = Convert.ToBase64String(bytes, offset, count);
        transfer.ReadOffset += count;
        var done = transfer.ReadOffset == bytes.Length;
        // The body is freed and zeroed once fully sent, which returns its bytes to the shared
        // budget.
        if (done) ReleaseDownload(transfer);
        return Ok(request, new
        {
            schemaVersion = 1,
            cacheToken = id,
            offset,
            chunk,
            nextOffset = offset + count,
            done
        });
    }

    private BridgeDispatchBatch Commit(
        BridgeEnvelope request,
        string id,
        Transfer transfer,
        Func<bool> current)
    {
        var bytes = transfer.Upload;
        // Commit needs a buffer filled to its declared length whose hash equals the sha256 given
        // at beginWrite. Any mismatch drops the transfer.
        if (bytes is null || transfer.Metadata is null || transfer.WriteOffset != bytes.Length
            || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != transfer.UploadSha256)
        {
            Drop(id);
            return Error(request, "imageCache.invalid_request");
        }

        try
        {
            // The stored metadata is rejoined with the uploaded bytes. The transfer is dropped
            // whether the store reports stored, superseded or throws.
            var stored = store.PublishRemoteImage(transfer.Lease, transfer.Metadata with { Body = bytes }, current);
            return Ok(request, new { schemaVersion = 1, state = stored ? "stored" : "superseded" });
        }
        finally
        {
            Drop(id);
        }
    }

    private void ReleaseDownload(Transfer transfer)
    {
        var removed = transfer.Download;
        if (removed is null) return;
        transfer.Download = null;
        _heldBytes -= removed.Length;
        // The buffer is cleared before being released.
        CryptographicOperations.ZeroMemory(removed);
    }

    private void Drop(string id)
    {
        // An unknown id is ignored, so Drop can be called more than once for the same token.
        if (!_transfers.Remove(id, out var removed)) return;
        ReleaseDownload(removed);
        var bytes = removed.Upload;
        if (bytes is not null)
        {
            _heldBytes -= bytes.Length;
            CryptographicOperations.ZeroMemory(bytes);
            removed.Upload = null;
        }
    }

    /// <summary>
    /// Uppercase hex is rejected, and so is any length other than 64.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 }
                                               && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static BridgeDispatchBatch Ok(BridgeEnvelope request, object value) =>
        new(BridgeEnvelope.Response(request, value, null, true), []);
    /// <summary>
    /// Error responses strip the account context and always carry the same generic message, with
    /// only the code differing.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request with { AccountContext = null },
            new(code, "Image cache is unavailable.", true)), []);

    public Task RetireAsync()
    {
        // The task is created once under the lock, so every caller awaits the same single
        // retirement.
        lock (_retireGate) return _retirement ??= RetireCore();
    }

    private async Task RetireCore()
    {
        // Work intake is closed and awaited before transfers are dropped and the semaphore is
        // disposed.
        await _work.Close().ConfigureAwait(false);
        foreach (var id in _transfers.Keys.ToArray()) Drop(id);
        _gate.Dispose();
    }

    public ValueTask DisposeAsync() => new(RetireAsync());
    /// <summary>
    /// Starts retirement without waiting for it to finish.
    /// </summary>
    public void Dispose() => _ = RetireAsync();

    private BridgeDispatchBatch BeginWrite(BridgeEnvelope request, Transfer transfer)
    {
        var payload = request.Payload;
        var length = payload.GetProperty("length").GetInt32();
        var sha = payload.GetProperty("sha256").GetString();
        // Writes are allowed only on leases without an offline revision, only once per transfer,
        // with a length from 1 to 4,194,304 bytes and a 64-character lowercase hex sha256.
        if (transfer.Lease.OfflineRevision is not null || transfer.Upload is not null || length is <= 0 or > (4 * 1024 * 1024)
            || !Hash(sha))
        {
            return Error(request, "imageCache.invalid_request");
        }

        var value = new RemoteImageDiskValue(
            transfer.Key,
            [],
            DateTimeOffset.FromUnixTimeMilliseconds(payload.GetProperty("storedAtMs").GetInt64()),
            DateTimeOffset.FromUnixTimeMilliseconds(payload.GetProperty("freshUntilMs").GetInt64()),
            payload.GetProperty("maxAgeSeconds").GetInt32(),
            payload.GetProperty("noCache").GetBoolean(),
            payload.GetProperty("mustRevalidate").GetBoolean(),
            payload.GetProperty("etag").GetString(),
            payload.GetProperty("validatorTarget").GetString());
        // freshUntil must fall between storedAt and five minutes after it. maxAgeSeconds must be
        // between 0 and 31,536,000, the ETag at most 1,024 characters, and validatorTarget null or
        // 64 lowercase hex characters.
        if (value.FreshUntilUtc < value.StoredAtUtc || value.FreshUntilUtc > value.StoredAtUtc.AddMinutes(5)
            || value.MaxAgeSeconds is < 0 or > 31_536_000 || value.ETag?.Length > 1024
            || value.ValidatorTarget is not null && !Hash(value.ValidatorTarget))
        {
            return Error(request, "imageCache.invalid_request");
        }
        // Any download buffer is released before the budget check, so its bytes do not count
        // against the upload. It stays released even when busy is returned.
        ReleaseDownload(transfer);
        if (_heldBytes + length > HeldByteLimit) return Error(request, "imageCache.busy");
        transfer.Metadata = value;
        transfer.Upload = new byte[length];
        transfer.UploadSha256 = sha;
        transfer.WriteOffset = 0;
        _heldBytes += length;
        return Ok(request, new { schemaVersion = 1, state = "writing", nextOffset = 0 });
    }

    private BridgeDispatchBatch Append(BridgeEnvelope request, Transfer transfer)
    {
        var payload = request.Payload;
        var offset = payload.GetProperty("offset").GetInt32();
        var encoded = payload.GetProperty("chunk").GetString();
        var bytes = transfer.Upload;
        // The limit on encoded length is ((262,144 + 2) / 3) * 4 = 349,528 base64 characters,
        // which is the encoded size of one full chunk.
        if (bytes is null || offset != transfer.WriteOffset || encoded is null
            || encoded.Length is <= 0 or > ((ChunkBytes + 2) / 3) * 4)
        {
            return Error(request, "imageCache.invalid_request");
        }
        var chunk = Convert.FromBase64String(encoded);
        try
        {
            // The decoded chunk must hold 1 to ChunkBytes bytes and fit in the remaining space.
            // For a 300,000-byte upload, the second chunk at offset 262,144 may be at most 37,856
            // bytes.
            if (chunk.Length <= 0 || chunk.Length > ChunkBytes || chunk.Length > bytes.Length - offset)
                return Error(request, "imageCache.invalid_request");
            Buffer.BlockCopy(chunk, 0, bytes, offset, chunk.Length);
            transfer.WriteOffset += chunk.Length;
        }
        finally
        {
            // The temporary decoded copy is zeroed whether or not it was accepted.
            CryptographicOperations.ZeroMemory(chunk);
        }
        return Ok(request, new { schemaVersion = 1, state = "writing", nextOffset = transfer.WriteOffset });
    }

    /// <summary>
    /// These seven names are the only ones DispatchCore accepts.
    /// </summary>
    internal static readonly string[] Requests =
        ["imageCache.open", "imageCache.read", "imageCache.beginWrite", "imageCache.append", "imageCache.commit", "imageCache.reject", "imageCache.close"];
}
