/*
 * Keeps realtime privacy contexts under random hex handles, records how one official member read
 * ended, and admits positive publications one at a time. The bridge keeps a context table of at
 * most 64 entries, a single current scope and an issue counter, and changes them under one lock. A
 * scope counts only while the account context and generation from the current delegate still match
 * it. The observation type tracks the read that is active on the current async flow. The admission
 * type hands out a lease that frees its single slot when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.Core.Events;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Privacy;

internal sealed class OfficialFleetRealtimePrivacyBridge(
    LocalPrivacyStore store,
    Func<(BridgeAccountContext Context, long Generation)> current,
    Func<BridgeAccountContext, long, CancellationToken, Task<OfficialRealtimeContextWire>> readContext,
    Func<bool> enabled)
{
    /// <summary>
    /// Contexts by handle, capped at 64 by Remember; positive entries are also dropped when the
    /// scope changes or is retired.
    /// </summary>
    private readonly Dictionary<string, Context> _contexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Issue number of each handle, used to evict the oldest context first; pruned of handles no
    /// longer in _contexts.
    /// </summary>
    private readonly Dictionary<string, long> _issued = new(StringComparer.Ordinal);
    private long _issueSequence;
    private readonly object _gate = new();
    /// <summary>
    /// The scope last passed to RememberScope, cleared by RetirePositive when its owner and
    /// generation are retired.
    /// </summary>
    private Context? _currentScope;
    private string? _scopeRef;
    internal bool AudienceSupported
    {
        get
        {
            lock (_gate)
            {
                // True only when the feature is enabled, a scope with audience support is set, and
                // the current owner and generation both equal the scope's; a generation change
                // alone makes it false.
                return enabled() && _currentScope is { AudienceSupported: true } selected && current() is (var owner, var generation) && owner == selected.Owner && generation == selected.Generation;
            }
        }
    }

    private void RetirePositive(BridgeAccountContext owner, long generation)
    {
        lock (_gate)
        {
            // ToArray fixes the key list before removal; non-positive contexts and other owners or
            // generations are kept.
            foreach (var key in _contexts.Where(p => p.Value.Positive && p.Value.Owner == owner && p.Value.Generation == generation).Select(p => p.Key).ToArray())
            {
                _contexts.Remove(key);
            }
            if (_currentScope?.Owner == owner && _currentScope.Generation == generation) _currentScope = null;
        }
    }

    private string RememberScope(Context value)
    {
        lock (_gate)
        {
            // Any change of owner, generation, target or audience support starts a new scope:
            // every positive context, of any owner, is dropped and a new handle is made. An
            // identical scope keeps its existing handle.
            if (_currentScope is null || _currentScope.Owner != value.Owner || _currentScope.Generation != value.Generation || _currentScope.Target != value.Target || _currentScope.AudienceSupported != value.AudienceSupported)
            {
                foreach (var key in _contexts.Where(p => p.Value.Positive).Select(p => p.Key).ToArray()) _contexts.Remove(key);
                _scopeRef = Guid.NewGuid().ToString("N");
            }
            _currentScope = value;
            // Not null here, because a null _currentScope always takes the branch that sets
            // _scopeRef.
            return _scopeRef!;
        }
    }

    private string Remember(Context value)
    {
        lock (_gate)
        {
            while (_contexts.Count >= 64) _contexts.Remove(_contexts.Keys.MinBy(key => _issued.GetValueOrDefault(key))!);
            foreach (var stale in _issued.Keys.Where(key => !_contexts.ContainsKey(key)).ToArray()) _issued.Remove(stale);
            var result = Guid.NewGuid().ToString("N");
            _contexts.Add(result, value);
            // Pre-increment, so the first handle gets 1, above the default of 0 used during
            // eviction.
            _issued[result] = ++_issueSequence;
            return result;
        }
    }
    /// <summary>
    /// Builds an error reply with the given code and a fixed message, paired with an empty
    /// collection.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) => new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Official realtime choice unavailable.", true)), []);
    /// <summary>
    /// Positive marks the contexts that scope changes and RetirePositive discard; AudienceSupported
    /// defaults to false.
    /// </summary>
    private sealed record Context(BridgeAccountContext Owner, long Generation, OfficialFleetRealtimeTarget Target, string ExpectedServerRevision, bool Positive, bool AudienceSupported = false);
}
internal sealed class OfficialMemberReadObservation : IDisposable
{
    /// <summary>
    /// AsyncLocal ties the active observation to the current async flow, so concurrent reads update
    /// their own instances; nested ones stack through _previous.
    /// </summary>
    private static readonly AsyncLocal<OfficialMemberReadObservation?> Active = new();
    private readonly OfficialMemberReadObservation? _previous = Active.Value;
    private readonly long _started = Stopwatch.GetTimestamp();
    internal string Code { get; private set; } = "ok";
    internal int? Status { get; private set; }
    internal long ElapsedMs => (long)Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
    /// <summary>
    /// Creating an observation makes it the active one; dispose it on the same flow to restore the
    /// previous one.
    /// </summary>
    internal OfficialMemberReadObservation() => Active.Value = this;
    /// <summary>
    /// Clears Status before a send, so only a response to this send is kept.
    /// </summary>
    internal static void Sending() { if (Active.Value is { } value) value.Status = null; }
    internal static void Response(HttpStatusCode status) { if (Active.Value is { } value) value.Status = (int)status; }
    internal static void Failure(Exception error) => Active.Value?.Fail(error);
    internal void Fail(Exception error)
    {
        // Only the first failure is recorded; later ones leave Code and Status unchanged.
        if (Code != "ok") return;
        // ??= keeps a status already set by Response; otherwise the status is taken from the
        // exception when it carries one.
        Status ??= error switch
        {
            HttpRequestException { StatusCode: { } value } => (int)value,
            AccountBridgeHostException { HttpStatus: { } value } => (int)value,
            _ => null
        };
        // Arm order matters. TaskCanceledException derives from OperationCanceledException and
        // maps to timeout. A 503 HttpRequestException reaches the >= 500 arm and becomes
        // transient, and one with no status is also transient.
        Code = error switch
        {
            TimeoutException or OperationCanceledException => "timeout",
            AccountBridgeHostException exception => exception.Code switch
            {
                "official_fleet.identity_clock_skew" => "identity-clock-skew",
                "official_fleet.identity_time_invalid" => "identity-time-invalid",
                "account.reauthorization_required" or "privacy_publication.identity_unavailable" or "privacy_publication.identity_required" => "reauthorization",
                "official_fleet.read_forbidden" or "privacy_publication.forbidden" => "forbidden",
                "official_fleet.read_transient" or "privacy_publication.temporarily_unavailable" => "transient",
                "privacy_publication.response_invalid" or "official_fleet.data_invalid" => "data-invalid",
                "official_fleet.runtime_unavailable" or "official_fleet.read_unavailable" or "privacy_publication.unavailable" => "unavailable",
                "official_fleet.identity_unavailable" => "data-invalid",
                "host.unavailable" => "host-unavailable",
                _ => "unclassified"
            },
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => "reauthorization",
            HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "forbidden",
            HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout }
                => "timeout",
            HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError }
                => "transient",
            HttpRequestException { StatusCode: not null } => "http-error",
            HttpRequestException => "transient",
            InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException => "data-invalid",
            IOException => "transient",
            _ => "unclassified"
        };
    }
    public void Dispose() => Active.Value = _previous;
}
internal sealed class PositivePublicationAdmission
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    internal TimeSpan WaitTimeout { get; set; } = TimeSpan.FromSeconds(20);
    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;
        /// <summary>
        /// Interlocked.Exchange nulls the field first, so disposing twice releases the slot only
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
    internal async Task<IDisposable> EnterAsync(CancellationToken token)
    {
        // Waits at most WaitTimeout, 20 seconds by default, and throws on timeout; cancellation of
        // token surfaces from WaitAsync itself.
        if (!await _gate.WaitAsync(WaitTimeout, token).ConfigureAwait(false)) throw new TimeoutException("Positive publication admission timed out.");
        return new Lease(_gate);
    }
}
