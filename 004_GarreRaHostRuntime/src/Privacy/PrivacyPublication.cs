using System.Text.Json;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// One lane's publication state: "inactive" (nothing applied), "publishing" (a send is under way),
/// "applied" (the relay took the last send, at AppliedAt), "withdrawn" (stopped) or "paused" (the
/// player stopped it and it stays stopped until the player resumes). ErrorCode names the failure
/// of the last send, if it failed.
/// </summary>
internal sealed record PrivacyPublicationStatus(string State, string? ErrorCode = null, DateTimeOffset? AppliedAt = null);

/// <summary>
/// The publication of one lane: once sharing is applied for an owner and generation, the owner's
/// current activity is sent every five seconds when it changed, its presence only while the
/// visibility allows it and the lane is neither paused nor held back. The visibility comes from
/// <paramref name="visibility"/>, else from the local privacy store. A send's failure is kept in
/// the status and the next tick tries again.
/// </summary>
internal sealed class PrivacyPublication : IDisposable
{
    private readonly Func<PrivacyPublicationInput?> _current;
    private readonly Func<PrivacyPublicationInput, JsonElement, CancellationToken, Task> _send;
    private readonly Func<PlayerPresenceVisibilityMode> _visibility;
    private readonly Func<PublicationVisibilitySnapshot> _visibilitySnapshot;
    private readonly TimeProvider _time;
    private readonly Action<BridgeAccountContext, long>? _confirmExplicitSharing;
    private readonly Func<BridgeAccountContext, long, bool> _consumeExplicitOnlineResume;
    private readonly Func<PrivacyPublicationInput?> _currentOwner;
    private readonly Func<BridgeAccountContext, long, bool>? _roomPublicationActive;
    private readonly PrivacyPublicationLane _lane;
    private readonly DeferredWorkTimer _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (BridgeAccountContext Owner, long Generation, long Revision)? _applied;
    private (BridgeAccountContext Owner, long Generation)? _paused;
    private PublicationVisibilitySnapshot? _observed;
    private string? _sent;
    private volatile bool _disposed;

    internal PrivacyPublication(
        LocalPrivacyStore store,
        Func<PrivacyPublicationInput?> current,
        Func<PrivacyPublicationInput, JsonElement, CancellationToken, Task> send,
        bool startTimer,
        Func<PlayerPresenceVisibilityMode>? visibility,
        TimeProvider? timeProvider,
        Action<BridgeAccountContext, long>? confirmExplicitSharing,
        Func<PublicationVisibilitySnapshot>? visibilitySnapshot,
        Func<BridgeAccountContext, long, bool> consumeExplicitOnlineResume,
        Func<PrivacyPublicationInput?>? currentOwner,
        Func<BridgeAccountContext, long, bool>? roomPublicationActive,
        PrivacyPublicationLane lane)
    {
        _current = current;
        _send = send;
        _visibilitySnapshot = visibilitySnapshot ?? store.ReadVisibility;
        _visibility = visibility ?? (() => _visibilitySnapshot().Visibility);
        _time = timeProvider ?? TimeProvider.System;
        _confirmExplicitSharing = confirmExplicitSharing;
        _consumeExplicitOnlineResume = consumeExplicitOnlineResume;
        _currentOwner = currentOwner ?? current;
        _roomPublicationActive = roomPublicationActive;
        _lane = lane;
        _timer = new(_time, TickAsync, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        if (startTimer) _timer.Start();
    }

    internal event Action? StatusChanged;

    internal PrivacyPublicationStatus Status { get; private set; } = new("inactive");

    /// <summary>
    /// The status while <paramref name="owner"/> is the one applied or paused; inactive for anyone else.
    /// </summary>
    internal PrivacyPublicationStatus StatusFor(BridgeAccountContext owner) =>
        _applied?.Owner == owner || _paused?.Owner == owner ? Status : new("inactive");

    internal bool StartDeferredWork() => !_disposed && _timer.Start();

    /// <summary>
    /// Forgets what was sent last, so the next tick sends the activity again.
    /// </summary>
    internal void Invalidate() => _sent = null;

    internal async Task TickAsync()
    {
        if (_disposed) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_applied is not { } applied) return;
            if (_current() is not { } input || input.Owner != applied.Owner || input.Generation != applied.Generation)
            {
                // The applied account is gone: nothing is sent for it any more.
                (_applied, _sent) = (null, null);
                Set(new("inactive"));
                return;
            }
            // A paused lane sends nothing until the player resumes it.
            if (_paused is { } paused && paused.Owner == applied.Owner && paused.Generation == applied.Generation) return;
            await PublishAsync(input, applied.Revision, withdrawn: false, CancellationToken.None).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Applies sharing at <paramref name="revision"/> for the current owner and sends its activity
    /// at once. A pause stays when <paramref name="preservePause"/>; sharing the player chose (not
    /// the official lane's first default) is confirmed through the callback once the relay took it.
    /// </summary>
    internal async Task ApplyAsync(BridgeAccountContext owner, long generation, long revision, CancellationToken token,
        bool preservePause = false, bool firstOfficialDefault = false)
    {
        if (_disposed) return;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!IsCurrent(owner, generation))
            {
                Set(Status with { ErrorCode = "privacy_publication.account_changed" });
                return;
            }
            (_applied, _sent) = ((owner, generation, revision), null);
            if (!preservePause && _paused is { } paused && paused.Owner == owner) _paused = null;
            if (_current() is { } input && input.Owner == owner && input.Generation == generation)
                await PublishAsync(input, revision, withdrawn: false, token).ConfigureAwait(false);
            if (Status.State == "applied" && !(firstOfficialDefault && _lane == PrivacyPublicationLane.Official))
                _confirmExplicitSharing?.Invoke(owner, generation);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Withdraws the publication; an explicit request of the player pauses it instead, keeping the
    /// applied sharing for when the player resumes. False when the relay could not be told.
    /// </summary>
    internal async Task<bool> StopAsync(CancellationToken token, bool explicitRequest = false)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (explicitRequest && _currentOwner() is { } owner) _paused = (owner.Owner, owner.Generation);
            if (_applied is not { } applied)
            {
                Set(new(explicitRequest ? "paused" : "inactive"));
                return true;
            }
            if (_current() is { } input && input.Owner == applied.Owner && input.Generation == applied.Generation
                && !await PublishAsync(input, applied.Revision, withdrawn: true, token).ConfigureAwait(false))
                return false;
            if (!explicitRequest) _applied = null;
            _sent = null;
            Set(new(explicitRequest ? "paused" : "withdrawn", null, Status.AppliedAt));
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs the player's visibility change for the current owner and observes the visibility it
    /// left; a paused lane resumes when the new visibility shows the player and the explicit online
    /// resume is granted. False when the owner or generation is no longer current.
    /// </summary>
    internal async Task<bool> PrepareVisibilityAsync(BridgeAccountContext owner, long generation,
        Func<CancellationToken, Task> change, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_disposed || !IsCurrent(owner, generation)) return false;
            await change(token).ConfigureAwait(false);
            (_observed, _sent) = (_visibilitySnapshot(), null);
            if (_paused is { } paused && paused.Owner == owner && paused.Generation == generation
                && Shows(_observed.Visibility) && _consumeExplicitOnlineResume(owner, generation))
                _paused = null;
            return IsCurrent(owner, generation);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Takes a visibility seen elsewhere; a new revision is sent on the next tick, or at once with
    /// <paramref name="wakePublication"/>.
    /// </summary>
    internal void ObserveVisibility(PublicationVisibilitySnapshot snapshot, bool wakePublication = false)
    {
        if (_observed == snapshot) return;
        (_observed, _sent) = (snapshot, null);
        if (wakePublication) _ = TickAsync();
    }

    /// <summary>
    /// Presence may be sent for the owner: sharing is applied for it, the lane is not suspended,
    /// and no party room publishes the player's activity itself.
    /// </summary>
    internal bool IsPositivePublicationAllowed(BridgeAccountContext owner, long generation) =>
        _applied is { } applied && applied.Owner == owner && applied.Generation == generation
        && !IsPublicationSuspended(owner, generation) && _roomPublicationActive?.Invoke(owner, generation) != true;

    /// <summary>
    /// The player paused the lane, or chose a visibility that shows nothing live.
    /// </summary>
    internal bool IsPublicationSuspended(BridgeAccountContext owner, long generation) =>
        _paused is { } paused && paused.Owner == owner && paused.Generation == generation || !Shows(Visibility());

    internal void RequireNoObservedPause(PrivacyPublicationInput input)
    {
        if (_paused is { } paused && paused.Owner == input.Owner && paused.Generation == input.Generation)
            throw new AccountBridgeHostException("privacy_publication.paused");
    }

    internal Task RetireAsync()
    {
        _disposed = true;
        return _timer.RetireAsync();
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }

    private PlayerPresenceVisibilityMode Visibility() => _observed?.Visibility ?? _visibility();

    private static bool Shows(PlayerPresenceVisibilityMode visibility) =>
        PlayerPresence.DecideSharing(PlayerPresenceKind.AppOnline, visibility).CanPublishRealtime;

    private bool IsCurrent(BridgeAccountContext owner, long generation) =>
        _currentOwner() is { } current && current.Owner == owner && current.Generation == generation;

    /// <summary>
    /// Sends the lane's look at <paramref name="input"/> unless it is what was sent last; the
    /// presence is left out when withdrawn or not allowed. True when the relay took it.
    /// </summary>
    private async Task<bool> PublishAsync(PrivacyPublicationInput input, long revision, bool withdrawn, CancellationToken token)
    {
        var decision = PlayerPresence.DecideSharing(input.Presence, Visibility());
        var positive = !withdrawn && input.IdentityConfirmed && decision.CanPublishRealtime
            && IsPositivePublicationAllowed(input.Owner, input.Generation);
        var payload = JsonSerializer.SerializeToElement(new
        {
            schemaVersion = 1,
            lane = JsonNamingPolicy.CamelCase.ConvertName(_lane.ToString()),
            revision,
            withdrawn,
            presence = positive ? JsonNamingPolicy.CamelCase.ConvertName(decision.Shown.ToString()) : null,
        }, BridgeProtocol.JsonOptions);
        if (!withdrawn && payload.GetRawText() == _sent) return true;
        Set(new("publishing", null, Status.AppliedAt));
        try
        {
            await _send(input, payload, token).ConfigureAwait(false);
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            Set(new("failed", error is AccountBridgeHostException host ? host.Code : "privacy_publication.unavailable"));
            return false;
        }
        _sent = withdrawn ? null : payload.GetRawText();
        Set(new("applied", null, _time.GetUtcNow()));
        return true;
    }

    private void Set(PrivacyPublicationStatus status)
    {
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke();
    }
}

internal sealed partial class PrivacyPublicationPair
{
    /// <summary>
    /// A lane publishes when the relay took its last send, or a send is under way, with no failure.
    /// </summary>
    private static bool Publishes(PrivacyPublicationStatus status) => status is { State: "applied" or "publishing", ErrorCode: null };
}
