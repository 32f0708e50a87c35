/*
 * Runs two PrivacyPublication lanes, ordinary and official, built from the same inputs, and
 * forwards each lifecycle call to both. Their statuses are merged into one by a fixed priority.
 * StatusChanged fires only when that merged status, ignoring AppliedAt, differs from the last one
 * reported. Visibility changes run one at a time, and during one the explicit-online-resume answer
 * is fetched once and cached so both lanes see the same value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Settings;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>Two exact publication machines sharing one identity barrier; ordinary failure never blocks official.</summary>
internal sealed partial class PrivacyPublicationPair : IDisposable
{
    private readonly PrivacyPublication _ordinary;
    private readonly PrivacyPublication _official;
    /// <summary>
    /// Admits one ChangeVisibilityAsync at a time.
    /// </summary>
    private readonly SemaphoreSlim _visibilityGate = new(1, 1);
    /// <summary>
    /// Serializes Changed, which either lane may raise, so comparing and storing _notifiedStatus
    /// and raising the notifications stay in order.
    /// </summary>
    private readonly object _statusGate = new();
    /// <summary>
    /// Last merged status reported; it starts inactive, so a merged status equal to that raises no
    /// notification.
    /// </summary>
    private PrivacyPublicationStatus _notifiedStatus = new("inactive");
    /// <summary>
    /// Cached resume answer shared by both lanes; null means not yet asked.
    /// </summary>
    private bool? _resumeForTransition;

    internal PrivacyPublicationPair(
        LocalPrivacyStore store,
        Func<PrivacyPublicationInput?> current,
        Func<PrivacyPublicationInput, JsonElement, CancellationToken, Task> send,
        bool startTimer = true,
        Func<PlayerPresenceVisibilityMode>? visibility = null,
        TimeProvider? timeProvider = null,
        Action<BridgeAccountContext, long>? confirmExplicitSharing = null,
        Func<PublicationVisibilitySnapshot>? visibilitySnapshot = null,
        Func<BridgeAccountContext, long, bool>? consumeExplicitOnlineResume = null,
        Func<PrivacyPublicationInput?>? currentOwner = null,
        Func<BridgeAccountContext, long, bool>? roomPublicationActive = null)
    {
        PrivacyPublication Create(PrivacyPublicationLane lane) => new(
            store, current, send, startTimer, visibility, timeProvider, confirmExplicitSharing,
            visibilitySnapshot, (owner, generation) =>
            {
                // The first lane to ask calls consumeExplicitOnlineResume, or takes false when
                // none was given, and caches the result. Later asks reuse it without consuming
                // again, until ChangeVisibilityAsync clears the cache.
                var result = _resumeForTransition ?? (consumeExplicitOnlineResume?.Invoke(owner, generation) ?? false);
                _resumeForTransition = result;
                return result;
            }, currentOwner, roomPublicationActive, lane);
        _ordinary = Create(PrivacyPublicationLane.Ordinary);
        _official = Create(PrivacyPublicationLane.Official);
        _ordinary.StatusChanged += Changed;
        _official.StatusChanged += Changed;
    }
    internal event Action? StatusChanged;
    internal Action<string, string?>? Diagnostic { get; set; }
    private void Changed()
    {
        lock (_statusGate)
        {
            const string owner = "publication-lanes";
            // Journals every lane change, even when the merged status ends up the same.
            IdentityGateJournal.Changed(
                owner, $"ordinary={_ordinary.Status.State}:{_ordinary.Status.ErrorCode ?? "none"} official={_official.Status.State}:{_official.Status.ErrorCode ?? "none"}");
            // AppliedAt is dropped so that a new timestamp alone is not a change; records compare
            // by value.
            var status = Status with { AppliedAt = null };
            if (_notifiedStatus == status) return;
            _notifiedStatus = status;
            Diagnostic?.Invoke(status.State, status.ErrorCode);
            StatusChanged?.Invoke();
        }
    }
    internal PrivacyPublicationStatus OrdinaryStatus => _ordinary.Status;
    internal PrivacyPublicationStatus OfficialStatus => _official.Status;
    internal PrivacyPublicationStatus Status => Combine(_ordinary.Status, _official.Status);
    /// <summary>
    /// Priority runs: official choice_changed error, then ordinary error, then official error. An
    /// inactive lane yields the other lane, and any publishing lane gives a bare publishing status.
    /// Otherwise ordinary wins, unless it is applied or withdrawn while official is in another
    /// state. Example: ordinary applied and official withdrawn gives ordinary; ordinary applied and
    /// official in another state gives official.
    /// </summary>
    private static PrivacyPublicationStatus Combine(PrivacyPublicationStatus a, PrivacyPublicationStatus b)
    {
        if (b.ErrorCode == "official_fleet.choice_changed") return b;
        if (a.ErrorCode is not null) return a;
        if (b.ErrorCode is not null) return b;
        if (a.State == "inactive") return b;
        if (b.State == "inactive") return a;
        if (a.State == "publishing" || b.State == "publishing")
            return new("publishing");
        if (a.State is not ("applied" or "withdrawn")) return a;
        return b.State is "applied" or "withdrawn" ? a : b;
    }
    internal PrivacyPublicationStatus StatusFor(BridgeAccountContext owner) =>
        Combine(_ordinary.StatusFor(owner), _official.StatusFor(owner));
    /// <summary>
    /// Both lanes start before the results are combined, so a false from ordinary does not skip
    /// official.
    /// </summary>
    internal bool StartDeferredWork()
    {
        var ordinary = _ordinary.StartDeferredWork();
        var official = _official.StartDeferredWork();
        return ordinary && official;
    }
    internal void Invalidate()
    {
        _ordinary.Invalidate();
        _official.Invalidate();
    }
    internal Task TickAsync() => Task.WhenAll(_ordinary.TickAsync(), _official.TickAsync());

    /// <summary>
    /// Both lanes apply concurrently. The merged status is read only after both finish, and a
    /// failure in either is rethrown by WhenAll.
    /// </summary>
    internal async Task<PrivacyPublicationStatus> ApplyAsync(
        BridgeAccountContext owner, long generation, long revision, CancellationToken token,
        bool preservePause = false, bool firstOfficialDefault = false)
    {
        await Task.WhenAll(
            _ordinary.ApplyAsync(owner, generation, revision, token, preservePause, firstOfficialDefault),
            _official.ApplyAsync(owner, generation, revision, token, preservePause, firstOfficialDefault)).ConfigureAwait(false);
        return Status;
    }
    /// <summary>
    /// Both stops run concurrently; the result is true only when both return true.
    /// </summary>
    internal async Task<bool> StopAsync(CancellationToken token, bool explicitRequest = false) =>
        (await Task.WhenAll(_ordinary.StopAsync(token, explicitRequest), _official.StopAsync(token, explicitRequest)).ConfigureAwait(false)).All(static v => v);
    internal async Task<bool> ChangeVisibilityAsync(
        BridgeAccountContext owner, long generation, Func<CancellationToken, Task> change, CancellationToken token)
    {
        await _visibilityGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Clears any leftover answer so this transition asks about resume afresh.
            _resumeForTransition = null;
            var first = await _ordinary.PrepareVisibilityAsync(owner, generation, change, token).ConfigureAwait(false);
            // Only the ordinary lane runs the caller's change; official gets a no-op, so the
            // change runs once.
            var second = await _official.PrepareVisibilityAsync(owner, generation, static _ => Task.CompletedTask, token).ConfigureAwait(false);
            await TickAsync().ConfigureAwait(false);
            // Needs both preparations to succeed and both statuses to pass Publishes after the
            // tick.
            return first && second && Publishes(_ordinary.Status) && Publishes(_official.Status);
        }
        catch
        {
            // Ticks both lanes before rethrowing the original exception.
            await Task.WhenAll(_ordinary.TickAsync(), _official.TickAsync()).ConfigureAwait(false);
            throw;
        }
        finally { _resumeForTransition = null; _visibilityGate.Release(); }
    }
    internal void ObserveVisibility(PublicationVisibilitySnapshot snapshot, bool wakePublication = false)
    {
        _ordinary.ObserveVisibility(snapshot, wakePublication);
        _official.ObserveVisibility(snapshot, wakePublication);
    }
    /// <summary>
    /// Positive publication needs both lanes to allow it, whereas either lane alone makes
    /// publication suspended.
    /// </summary>
    internal bool IsPositivePublicationAllowed(BridgeAccountContext owner, long generation) =>
        _ordinary.IsPositivePublicationAllowed(owner, generation) &&
        _official.IsPositivePublicationAllowed(owner, generation);
    internal bool IsPublicationSuspended(BridgeAccountContext owner, long generation) =>
        _ordinary.IsPublicationSuspended(owner, generation) || _official.IsPublicationSuspended(owner, generation);
    internal void RequireNoObservedPause(PrivacyPublicationInput input)
    {
        _ordinary.RequireNoObservedPause(input);
        _official.RequireNoObservedPause(input);
    }
    internal Task RetireAsync() => Task.WhenAll(_ordinary.RetireAsync(), _official.RetireAsync());
    public void Dispose()
    {
        _ordinary.Dispose();
        _official.Dispose();
    }
}
/// <summary>
/// JsonRequired makes deserialization fail when Code, Name or JoinedAt is absent; LogoImageData is
/// omitted from written JSON when null.
/// </summary>
internal sealed record CommunitySharingTarget(
    [property: JsonRequired] string Code,
    [property: JsonRequired] string Name,
    [property: JsonRequired] DateTimeOffset JoinedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LogoImageData = null);
internal sealed record CommunitySharingTargets(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string PrimaryFleetCode,
    [property: JsonRequired] CommunitySharingTarget[] Communities);
