/*
 * Produces overlay frames for local mode from the confirmed identity and the game-log runtime. The
 * binding forwards each capture to whichever runtime its delegate returns and discards frames
 * whose runtime was replaced mid-capture. The runtime derives a scope of generation, selected
 * source and active confirmed profile from the store, and rotates a key whenever that scope
 * changes or is cleared. Each frame carries an admission callback that re-checks scope, key and
 * game observation. Captures run inside a work lease, and RetireAsync closes the lease source
 * before clearing.
 */
namespace GarreRa.HostRuntime.Onboarding;

using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Presence;

internal sealed class LocalOverlaySourceBinding : IInformationOverlayLocalSource
{
    private readonly Func<LocalOverlaySourceRuntime?> _current;

    public LocalOverlaySourceBinding(Func<LocalOverlaySourceRuntime?> current) => _current = current;

    public InformationOverlayLocalSourceFrame Capture()
    {
        try
        {
            LocalOverlaySourceRuntime? owner = _current();
            if (owner is null) return InformationOverlayLocalSourceFrame.Unavailable;

            // The owner is compared before and after capture, and the frame is limited to remain
            // valid only while that owner stays current. A null frame from the runtime passes
            // through as null.
            var frame = owner.Capture();
            // A capture that began against an owner that is no longer
            // selected fails closed.
            if (ReferenceEquals(owner, _current()))
                return frame?.RestrictTo(() => ReferenceEquals(owner, _current()))!;

            return InformationOverlayLocalSourceFrame.Unavailable;
        }
        catch
        {
            // Any exception is reported as an unavailable frame rather than propagated.
            return InformationOverlayLocalSourceFrame.Unavailable;
        }
    }
}

internal sealed class LocalOverlaySourceRuntime : IInformationOverlayLocalSource
{
    /// <summary>
    /// Records compare by value, so a scope rebuilt from unchanged store data equals the stored one
    /// and keeps the same key.
    /// </summary>
    private sealed record Scope(long Generation, LocalFirstUseSource Source, LocalDeviceProfile Profile);
    private readonly LocalFirstUseStore _identities;
    private readonly LocalGameLogRuntime _game;
    private readonly Func<(bool Active, long Generation)> _localMode;
    private readonly TimeProvider _time;
    private readonly AsyncWorkRetirement _work = new();
    private readonly object _gate = new();
    private Scope? _scope;
    private string _key = Guid.NewGuid().ToString("N");

    public LocalOverlaySourceRuntime(
        LocalFirstUseStore identities, LocalGameLogRuntime game,
        Func<(bool Active, long Generation)> localMode, TimeProvider? time = null)
    {
        _identities = identities;
        _game = game;
        _localMode = localMode;
        _time = time ?? TimeProvider.System;
    }

    public InformationOverlayLocalSourceFrame Capture()
    {
        using var lease = _work.Enter();
        // A null lease means the runtime has been retired.
        if (lease is null) return InformationOverlayLocalSourceFrame.Unavailable;
        try
        {
            var context = _localMode();
            // Inactive local mode with a valid generation clears the scope. It returns null only
            // if the mode stayed unchanged and the runtime is still open, and an unavailable frame
            // otherwise.
            if (!context.Active && context.Generation >= 0)
            {
                Clear();
                var after = _localMode();
                return after == context && !_work.IsClosed
                    ? null!
                    : InformationOverlayLocalSourceFrame.Unavailable;
            }
            if (!context.Active || context.Generation < 0)
            {
                Clear();
                return InformationOverlayLocalSourceFrame.Unavailable;
            }
            var scope = From(_identities.Read(), context.Generation);
            if (scope is null) { Clear(); return InformationOverlayLocalSourceFrame.Unavailable; }

            string key;
            lock (_gate)
            {
                // A new scope gets a new key. For example, a generation change from 3 to 4 rotates
                // the key, while an unchanged scope keeps it.
                if (_scope != scope)
                {
                    _scope = scope;
                    _key = Guid.NewGuid().ToString("N");
                }
                key = _key;
            }

            var observed = _game.Current;

            bool Admitted()
            {
                using var inner = _work.Enter();
                // The scope is checked on both sides of the game comparison, so a scope change
                // during that read fails admission.
                return inner is not null && CurrentScope(scope, key) &&
                    _game.Current == observed && CurrentScope(scope, key);
            }

            if (!Admitted()) return InformationOverlayLocalSourceFrame.Unavailable;
            // Only a recent view of this scope's own source and version counts;
            // anything else fails closed.
            var fresh = observed.SourceKey == scope.Source.SourceKey &&
                observed.Version == scope.Source.Version &&
                observed.ListeningEnabled == true && observed.ObservedAt is { } seen &&
                _time.GetUtcNow() >= seen && _time.GetUtcNow() - seen <= TimeSpan.FromSeconds(10);
            // A ready frame also needs the observed handle to match the confirmed profile's
            // handle, ignoring case.
            var ready = fresh && observed.State == "ready" &&
                scope.Profile.Handle.Equals(
                    observed.Handle, StringComparison.OrdinalIgnoreCase);
            var exited = fresh && observed.State == "notRunning";
            // Ready frames carry the handle and the live session. Exited frames carry the handle
            // with an empty session, and any other case is "waiting" with no handle.
            var frame = new InformationOverlayLocalObservation(
                ready ? "ready" : exited ? "notRunning" : "waiting",
                ready || exited ? scope.Profile.Handle : null,
                ready ? observed.LocalSession : GameLogSessionSnapshot.Empty);
            // The frame's callback repeats the admission check.
            return new InformationOverlayLocalSourceFrame(
                key, scope.Generation, frame, Admitted, _time.GetUtcNow);
        }
        catch { Clear(); return InformationOverlayLocalSourceFrame.Unavailable; }
    }

    /// <summary>
    /// The mode is read again after the store and key checks, and any exception counts as not
    /// current.
    /// </summary>
    private bool CurrentScope(Scope scope, string key)
    {
        try
        {
            if (_work.IsClosed) return false;
            var mode = _localMode();
            if (!mode.Active || mode.Generation != scope.Generation ||
                From(_identities.Read(), scope.Generation) != scope)
            {
                return false;
            }

            lock (_gate)
            {
                if (_scope != scope || _key != key) return false;
            }

            mode = _localMode();
            return mode.Active && mode.Generation == scope.Generation && !_work.IsClosed;
        }
        catch { return false; }
    }

    /// <summary>
    /// No scope exists unless the selected source has a confirmed profile, needs no fresh evidence,
    /// and that profile is the active one.
    /// </summary>
    private static Scope? From(LocalFirstUseSnapshot value, long generation)
    {
        var source = value.Sources.SingleOrDefault(s => s.SourceKey == value.SelectedSourceKey);
        var profile = value.Profiles.SingleOrDefault(p => p.Id == source?.ConfirmedProfileId);
        return source is null || profile is null || source.NeedsFreshGameEvidence ||
            value.ActiveProfileId != profile.Id ? null : new Scope(generation, source, profile);
    }

    private void Clear()
    {
        // The key rotates even when the scope is cleared, so admission callbacks from earlier
        // frames fail.
        lock (_gate) { _scope = null; _key = Guid.NewGuid().ToString("N"); }
    }

    internal async Task RetireAsync()
    {
        // Closing first makes later captures receive no lease, and clearing afterwards invalidates
        // frames already handed out.
        await _work.Close().ConfigureAwait(false);
        Clear();
    }
}
