/*
 * Keeps a cancellation source for each in-flight read-type bridge request, so a later
 * bridge.cancel message can cancel it by correlation id. Entries are keyed by session generation
 * and correlation id, and each source is linked to the lifetime token. Register runs when a
 * request arrives, and TokenFor supplies the token its handler should observe. Cancel handles the
 * cancel message, CompleteAsync releases the entry when the request ends, and DisposeAsync
 * releases whatever is left.
 */
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Lifecycle;

internal sealed class BridgeReadCancellation(CancellationToken lifetime) : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<(long Generation, string Correlation), Entry> _entries = new();

    private static bool IsRead(string name) => BridgeRequestPolicy.IsActivityWait(name) || name is "profile.readDisplayCache" or "profile.getDisplayData" or "gameIdentity.getPolicy" or "profile.getTimeZoneDirectory" or "profile.getSelf" or "account.getCompatibilityState" or "account.readAvatar";

    /// <summary>
    /// Returns false only when a registrable read must be refused, because its class is full or its
    /// key is already taken. Non-reads, requests that fail validation, non-request messages and
    /// requests without an account context pass through unregistered, and TokenFor then gives them
    /// the lifetime token.
    /// </summary>
    internal bool Register(BridgeEnvelope request)
    {
        if (!IsRead(request.Name)) return true;
        try { BridgeEnvelopeValidator.ValidateWireShape(request); BridgeEnvelopeValidator.RequireCurrentVersion(request); }
        catch (BridgeProtocolException) { return true; }
        if (request.MessageType != "request" || request.AccountContext is null) return true;
        lock (_gate)
        {
            var key = (request.SessionGeneration, request.CorrelationId);
            var activity = BridgeRequestPolicy.IsActivityWait(request.Name);
            var capacity = activity ? 5 : 144;
            // Activity waits and other reads have separate limits of 5 and 144. A sixth concurrent
            // activity wait is refused while other reads can still register. The count scans every
            // entry.
            if (_entries.Values.Count(e => BridgeRequestPolicy.IsActivityWait(e.Request.Name) == activity) >= capacity || _entries.ContainsKey(key)) return false;
            _entries.Add(key, new(request, CancellationTokenSource.CreateLinkedTokenSource(lifetime)));
            return true;
        }
    }
    internal bool Cancel(BridgeEnvelope request)
    {
        if (request.Name != "bridge.cancel") return false;
        try { BridgeEnvelopeValidator.ValidateWireShape(request); BridgeEnvelopeValidator.RequireCurrentVersion(request); }
        catch (BridgeProtocolException) { return false; }
        // A cancel must carry no account context, and its payload must be an object with exactly
        // one property, a string targetCorrelationId. Anything else gets false and cancels
        // nothing.
        if (request.MessageType != "request" || request.AccountContext is not null || request.Payload.ValueKind != JsonValueKind.Object || request.Payload.EnumerateObject().Count() != 1 || !request.Payload.TryGetProperty("targetCorrelationId", out var target) || target.ValueKind != JsonValueKind.String) return false;
        Entry? entry;
        // The target is looked up under the cancel message's own session generation, so it cannot
        // reach a request from another generation.
        lock (_gate) _entries.TryGetValue((request.SessionGeneration, target.GetString()!), out entry);
        return entry?.Cancel() == true;
    }
    internal CancellationToken TokenFor(BridgeEnvelope request) { lock (_gate) return Find(request)?.Token ?? lifetime; }
    /// <summary>
    /// Reference equality means a request finds only its own entry, never one registered by a
    /// different envelope under the same key.
    /// </summary>
    private Entry? Find(BridgeEnvelope request) => request.CorrelationId is { } correlation && _entries.TryGetValue((request.SessionGeneration, correlation), out var entry) && ReferenceEquals(entry.Request, request) ? entry : null;
    internal async ValueTask CompleteAsync(BridgeEnvelope request)
    {
        Entry? entry;
        lock (_gate) entry = Find(request);
        if (entry is null) return;
        await entry.DisposeAsync().ConfigureAwait(false);
        // The key is removed only if it still maps to this entry after the awaited disposal, since
        // DisposeAsync may have cleared the table in the meantime.
        lock (_gate) { if (ReferenceEquals(Find(request), entry)) _entries.Remove((request.SessionGeneration, request.CorrelationId!)); }
    }
    public async ValueTask DisposeAsync()
    {
        Entry[] active; lock (_gate) { active = [.. _entries.Values]; _entries.Clear(); }
        foreach (var entry in active) await entry.DisposeAsync().ConfigureAwait(false);
    }
    private sealed class Entry(BridgeEnvelope request, CancellationTokenSource source) : IAsyncDisposable
    {
        private readonly object _gate = new();
        private Task? _cancellation;
        private bool _disposed;
        internal BridgeEnvelope Request { get; } = request;
        internal CancellationToken Token { get; } = source.Token;
        /// <summary>
        /// Cancellation starts at most once, and its task is kept so disposal can wait for it.
        /// After disposal, Cancel reports false.
        /// </summary>
        internal bool Cancel() { lock (_gate) { try { if (_disposed) return false; _cancellation ??= Observe(source.CancelAsync()); return true; } catch (ObjectDisposedException) { return false; } } }
        /// <summary>
        /// Swallows failures from cancellation callbacks, so the stored task never faults when
        /// disposal awaits it.
        /// </summary>
        private static async Task Observe(Task cancellation) { try { await cancellation.ConfigureAwait(false); } catch (Exception) { } }
        /// <summary>
        /// Disposal waits for any cancellation already started before it disposes the source, so
        /// CancelAsync never runs against a disposed source.
        /// </summary>
        public async ValueTask DisposeAsync() { Task? cancellation; lock (_gate) { _disposed = true; cancellation = _cancellation; } if (cancellation is not null) await cancellation.ConfigureAwait(false); source.Dispose(); }
    }
}
