/*
 * Reports and confirms which game-log identity the selected first-use source can prove, and caches
 * the last observation for up to 10 seconds. Refresh picks one of four paths: a fresh-session read
 * against a stored baseline anchor, a read of the running game, a reuse of an already confirmed
 * profile, or a history scan. The store is written back when an anchor is needed or the running
 * identity contradicts the confirmed one. Confirm builds a proof from the cached observation and
 * hands the store a predicate that re-reads the evidence. The cache fields are set only by
 * Remember and cleared only by Invalidate, all under one gate.
 */
namespace GarreRa.HostRuntime.Onboarding;

using System.Globalization;
using GarreRa.HostRuntime.Presence;

internal sealed class LocalLogEvidenceOwner
{
    private readonly LocalFirstUseStore _store;
    /// <summary>
    /// Monitor locks are reentrant, so Select, Refresh and Confirm can call Invalidate, Refresh and
    /// Current while already holding this gate.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private readonly Func<GameProcessSession> _probe;
    /// <summary>
    /// Context guard checked before every read and passed to each store write; the default treats
    /// the context as always current.
    /// </summary>
    private readonly Func<bool> _current;
    private readonly FreshGameEvidenceReader _fresh;
    private readonly LocalIdentityDiscovery _history;
    /// <summary>
    /// The cached observation, the source it was built for, its evidence stamp and the clock time
    /// of the check together decide whether Current may reuse it and whether Remember keeps the
    /// same evidence key.
    /// </summary>
    private LocalLogEvidenceObservation? _cached;
    private LocalFirstUseSource? _cachedSource;
    private string? _stamp;
    private DateTimeOffset _checkedAt;

    public LocalLogEvidenceOwner(
        LocalFirstUseStore store,
        Func<GameProcessSession>? processProbe = null,
        TimeProvider? time = null,
        Func<bool>? current = null)
    {
        _store = store;
        _clock = time ?? TimeProvider.System;
        _probe = processProbe ?? GameLogIdentityReader.Probe;
        _current = current ?? (() => true);
        // The reader receives the caller's probe and time as given, which may be null, not the
        // defaulted fields.
        _fresh = new FreshGameEvidenceReader(processProbe, time);
        _history = new LocalIdentityDiscovery(time);
    }

    /// <summary>
    /// Serves the cached observation only when the context is still current, the selected source is
    /// the same record instance, and the check is at most 10 seconds old. Otherwise it reports
    /// "checking", or "unselected" when there is no source.
    /// </summary>
    /// <summary>
    /// The log step needs the player's attention while setup is pending or the selected source
    /// waits for fresh game evidence.
    /// </summary>
    internal static bool AttentionRequired(LocalFirstUseSnapshot local) =>
        local.LogSetupPending || local.Sources.Any(s => s.SourceKey == local.SelectedSourceKey && s.NeedsFreshGameEvidence);

    internal LocalLogEvidenceObservation Current
    {
        get
        {
            lock (_gate)
            {
                var source = Selected(_store.Read());
                var now = _clock.GetUtcNow();
                // The check `now >= _checkedAt` rejects a clock that moved backwards. With a check
                // 9 seconds ago the cache is served; at 11 seconds the caller gets "checking"
                // instead.
                if (_current() && source == _cachedSource && _cached is not null &&
                    now >= _checkedAt && now - _checkedAt <= TimeSpan.FromSeconds(10))
                {
                    return _cached;
                }

                // This fallback carries no evidence key, handle or time, so Confirm rejects it
                // until a Refresh repopulates the cache.
                return new LocalLogEvidenceObservation(
                    source is null ? "unselected" : "checking", source?.SourceKey,
                    null, source?.NeedsFreshGameEvidence ?? false,
                    null, null, null, false, false);
            }
        }
    }

    /// <summary>
    /// After this, Current reports "checking" and the next candidate from Remember gets a new
    /// evidence key.
    /// </summary>
    internal void Invalidate()
    {
        lock (_gate)
        {
            _cached = null;
            _cachedSource = null;
            _stamp = null;
        }
    }

    /// <summary>
    /// The selection handle comes from the reader, and the store's own selected key is then passed
    /// to Refresh, so a concurrent change of selection makes Refresh throw.
    /// </summary>
    internal LocalLogEvidenceObservation Select(long revision, string logPath, string? version)
    {
        lock (_gate)
        {
            Invalidate();
            var handle = _fresh.CheckSelection(logPath, version);
            var snapshot = _store.SelectSource(
                revision, OpId(), handle, version, _current);
            return Refresh(snapshot.SelectedSourceKey);
        }
    }

    internal LocalLogEvidenceObservation Refresh(
        string? expectedSourceKey, CancellationToken cancellation = default)
    {
        lock (_gate)
        {
            if (!_current()) throw new LocalFirstUseException("firstUse.context_changed");
            var snapshot = _store.Read();
            var source = Selected(snapshot);
            // A caller working from a different selected source gets an error rather than evidence
            // for the wrong source.
            if (source is null || source.SourceKey != expectedSourceKey)
                throw new LocalFirstUseException("firstUse.source_changed");

            if (source.NeedsFreshGameEvidence)
            {
                // Without an anchor, one is captured and stored first. The source is then re-read
                // from the returned snapshot so the read below uses the stored baseline.
                if (source.Baseline is null)
                {
                    var seed = _fresh.Capture(source.LogPath, source.Version, cancellation);
                    snapshot = _store.RequireFreshGameEvidence(
                        snapshot.Revision, OpId(), source.SourceKey, seed, _current);
                    source = Selected(snapshot);
                }

                var fresh = _fresh.Read(
                    source.LogPath, source.Version, source.Baseline, cancellation);
                // The "freshSession" origin makes Remember clear the requires-fresh-evidence flag
                // on this observation.
                if (fresh.State == "candidate")
                {
                    return Remember(snapshot, source, fresh.State, fresh.Handle,
                        fresh.ObservedAt, "freshSession", stamp: fresh.EvidenceStamp);
                }
                if (fresh.State == "changed")
                {
                    // A changed log needs a brand-new anchor. Do not preserve the old one.
                    var replacement = _fresh.Capture(source.LogPath, source.Version, cancellation);
                    // The key of the baseline being replaced is passed with the new one. The
                    // caller sees "waiting" until a later read against the new anchor yields a
                    // candidate.
                    snapshot = _store.RequireFreshGameEvidence(
                        snapshot.Revision, OpId(), source.SourceKey, replacement, _current,
                        LocalGameEvidenceValidation.Key(source.Baseline));
                    source = Selected(snapshot);
                    return Remember(snapshot, source, "waiting");
                }
                return Remember(snapshot, source, fresh.State);
            }

            var current = _fresh.ReadCurrent(
                source.LogPath, source.Version, cancellation);
            if (current.State == "candidate")
            {
                // If the running game reports a handle that differs, ignoring case, from the
                // confirmed profile's handle, the store drops the source's confirmed identity
                // before the candidate is reported.
                var previous = snapshot.Profiles.SingleOrDefault(p => p.Id == source.ConfirmedProfileId);
                if (previous is not null &&
                    !previous.Handle.Equals(current.Handle, StringComparison.OrdinalIgnoreCase))
                {
                    snapshot = _store.InvalidateSourceIdentity(
                        snapshot.Revision, OpId(), source.SourceKey, _current);
                    source = Selected(snapshot);
                }

                return Remember(snapshot, source, current.State, current.Handle,
                    current.ObservedAt, "current", stamp: current.EvidenceStamp);
            }

            // Any state other than the three listed is reported as it is, without falling back to
            // confirmed or history evidence.
            if (current.State is not ("notRunning" or "processUnknown" or "waiting"))
                return Remember(snapshot, source, current.State);
            var confirmedProfileId = source.ConfirmedProfileId;
            if (confirmedProfileId is not null)
            {
                // A stopped/unknown process is absence of proof. It must not
                // rewrite an already confirmed source decision.
                var confirmed = snapshot.Profiles.Single(p => p.Id == confirmedProfileId);
                // The stamp joins the profile id with the confirmation ticks, so the evidence key
                // stays stable only while that confirmation is unchanged. ConfirmedObservedAt is
                // assumed set whenever a profile id is.
                return Remember(snapshot, source, "candidate", confirmed.Handle,
                    source.ConfirmedObservedAt, "confirmedLocal",
                    stamp: confirmedProfileId + source.ConfirmedObservedAt!.Value.UtcTicks.ToString(CultureInfo.InvariantCulture));
            }

            // The process identity is sampled twice around the read-only scan.
            var firstProcess = _probe();
            var result = _history.Scan(source.LogPath, source.Version, cancellation);
            // The `or` belongs to the pattern, so this reads as ScopeChecked and (State is
            // "missing" or "conflict").
            if (result.ScopeChecked && result.State is "missing" or "conflict")
            {
                var baseline = result.Baseline!;
                var secondProcess = _probe();
                // The process session is attached to the anchor only if the same session was seen
                // before and after the scan and matched the log at capture time and now. Otherwise
                // the baseline is stored without it.
                if (FreshGameEvidenceReader.Matches(firstProcess, source.LogPath, baseline.CapturedAt) &&
                    firstProcess.SessionId == secondProcess.SessionId &&
                    firstProcess.StartedAt == secondProcess.StartedAt &&
                    FreshGameEvidenceReader.Matches(secondProcess, source.LogPath, _clock.GetUtcNow()))
                {
                    baseline = baseline with
                    {
                        ProcessSessionKey = FreshGameEvidenceReader.SessionKey(firstProcess),
                        ProcessStartedAt = firstProcess.StartedAt,
                    };
                }
                snapshot = _store.RequireFreshGameEvidence(
                    snapshot.Revision, OpId(), source.SourceKey, baseline, _current);
                source = Selected(snapshot);
            }
            // Only a history candidate gets an origin. The scope stamp becomes the cached stamp
            // that Confirm later compares against.
            return Remember(snapshot, source, result.State, result.Handle,
                result.ObservedAt, result.State == "candidate" ? "history" : null,
                result.ScopeChecked, result.ScopeStamp);
        }
    }

    /// <summary>
    /// Confirmation requires a cached candidate for the same source and evidence key that does not
    /// still require fresh evidence. Current is read here under the held gate.
    /// </summary>
    internal LocalLogEvidenceObservation Confirm(string sourceKey, string evidenceKey)
    {
        // Proof construction and the ordinary source write happen under one
        // owner gate.
        lock (_gate)
        {
        var observed = Current;
        if (observed.State != "candidate" || observed.SourceKey != sourceKey ||
            observed.EvidenceKey != evidenceKey ||
            observed.RequiresFreshEvidence || _cachedSource is null || _stamp is null)
        {
            throw new LocalFirstUseException("firstUse.evidence_required");
        }

        var source = _cachedSource;
        var stamp = _stamp;
        // A "confirmedLocal" observation is re-proved under the origin recorded at its earlier
        // confirmation.
        var proof = new LocalIdentityProof(
            sourceKey, evidenceKey, observed.Handle!, observed.ObservedAt!.Value,
            observed.Origin == "confirmedLocal" ? source.ConfirmedOrigin :
                observed.Origin!,
            observed.ScopeChecked, false,
            source.Baseline is null ? null : LocalGameEvidenceValidation.Key(source.Baseline));
        // Re-confirming earlier history evidence marks the proof as scope-checked.
        if (observed.Origin == "confirmedLocal" && proof.Origin == "history")
            proof = proof with { ScopeChecked = true };

        try
        {
            var snapshot = _store.Read();
            // The predicate returns false when the context, the selected source or the evidence
            // differs from what was observed.
            _store.ConfirmIdentity(
                snapshot.Revision, OpId(), proof,
                () => {
                    if (!_current() || Selected(_store.Read()) != source) return false;
                    if (observed.Origin == "confirmedLocal")
                    {
                        _fresh.CheckSelection(source.LogPath, source.Version);
                        var current = _fresh.ReadCurrent(source.LogPath, source.Version);
                        // Confirmed local evidence still holds if the game is stopped or waiting,
                        // or if it is running with the same handle.
                        return source.ConfirmedProfileId is not null &&
                            !source.NeedsFreshGameEvidence &&
                            (current.State is "notRunning" or "waiting" ||
                             (current.State == "candidate" &&
                              observed.Handle!.Equals(current.Handle, StringComparison.OrdinalIgnoreCase)));
                    }

                    if (observed.Origin == "history")
                    {
                        var current = _history.Scan(source.LogPath, source.Version);
                        return current.State == "candidate" && current.ScopeChecked &&
                            current.ScopeStamp == stamp;
                    }

                    var freshCurrent = observed.Origin == "freshSession"
                        ? _fresh.Read(source.LogPath, source.Version, source.Baseline)
                        : _fresh.ReadCurrent(source.LogPath, source.Version);
                    // The stamp must equal the one cached when the candidate was observed, so any
                    // newer evidence fails the check.
                    return freshCurrent.State == "candidate" &&
                        freshCurrent.EvidenceStamp == stamp;
                });
        }
        catch
        {
            // Clearing the cache on failure keeps the old evidence key from being confirmed again.
            Invalidate();
            throw;
        }

        Invalidate();
        // A successful confirmation is followed by a fresh read so the caller sees the
        // post-confirmation state.
        return Refresh(sourceKey);
        }
    }

    /// <summary>
    /// A candidate keeps its previous evidence key only when source, stamp and origin all match the
    /// cache. Any change issues a new key, and non-candidates get none. The last flag is true when
    /// the handle belongs to the confirmed profile and that profile is active.
    /// </summary>
    private LocalLogEvidenceObservation Remember(
        LocalFirstUseSnapshot snapshot, LocalFirstUseSource source, string state,
        string? handle = null, DateTimeOffset? at = null, string? origin = null,
        bool scopeChecked = false, string? stamp = null)
    {
        var isCandidate = state == "candidate";
        var evidenceKey = isCandidate && _cachedSource == source && _stamp == stamp &&
            _cached?.Origin == origin
            ? _cached.EvidenceKey : isCandidate ? OpId() : null;
        var profile = snapshot.Profiles.SingleOrDefault(p => p.Id == source.ConfirmedProfileId);
        _cached = new LocalLogEvidenceObservation(
            state, source.SourceKey, evidenceKey,
            source.NeedsFreshGameEvidence && origin != "freshSession",
            isCandidate ? handle : null,
            isCandidate ? at : null,
            origin, scopeChecked,
            isCandidate && profile is not null && snapshot.ActiveProfileId == profile.Id &&
                profile.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase));
        _cachedSource = source;
        _stamp = stamp;
        _checkedAt = _clock.GetUtcNow();
        return _cached;
    }

    private static string OpId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// SingleOrDefault throws if two sources share the selected key.
    /// </summary>
    private static LocalFirstUseSource? Selected(LocalFirstUseSnapshot snapshot) =>
        snapshot.Sources.SingleOrDefault(s => s.SourceKey == snapshot.SelectedSourceKey);
}
