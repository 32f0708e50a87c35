/*
 * Tracks local gameplay seconds for the one profile bound to the selected log source, gated by the
 * user's recording consent, and offers a one-time history import and a reset. Every entry point
 * enters `_work`, takes `_gate`, resolves the current `Owner` from the identity snapshot and the
 * local mode, and checks `IsCurrent` again around each store write, so a change of mode
 * generation, selected source or active profile aborts the step. Per-profile `Entry` objects cache
 * the last saved record, the desired consent, an error code and a sample counter; `Sample` feeds
 * game-log evidence into that counter and persists it through a lease. Consent, history import and
 * reset follow a read-then-confirm pattern: a read issues a single-use key or ticket, and the
 * matching confirm consumes it and fails if the context moved. History scans run on the thread
 * pool under a second lock, `_historySync`; wherever both locks are held, `_gate` is taken first.
 */
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Lifecycle;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed class LocalGameplayTimeRuntime
{
    /// <summary>
    /// Key issued by the most recent consent read for an existing owner. It is cleared at the start
    /// of every read, by `ChangeChoice` and by `Pause`, and `ConfirmConsent` consumes it.
    /// </summary>
    private ConsentIssued? _issuedConsent;
    /// <summary>
    /// Pending consent key issued while no owner resolves but the log is deferred. It captures the
    /// snapshot revision, mode generation and caller scope, so confirmation can detect any change
    /// since the read.
    /// </summary>
    private (string Key, LocalFirstUseSnapshot Snapshot, long Generation, Func<bool> ScopeCurrent)? _deferredConsent;
    private LocalFirstUseStore identities;
    private LocalGameplayTimeStore statistics;
    private LocalGameLogRuntime game;
    /// <summary>
    /// Returns whether local mode is active and its generation; callers go through `Mode`, which
    /// turns any exception into `firstUse.context_changed`.
    /// </summary>
    private Func<(bool Active, long Generation)> localMode;
    /// <summary>
    /// Serializes all per-owner state; every public operation and the `Current` getter run under
    /// it.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Every operation first enters this; a null result means it is retiring, which maps to an
    /// "inactive" view or a `context_changed` exception.
    /// </summary>
    private readonly AsyncWorkRetirement _work;
    private readonly TimeProvider _time;
    /// <summary>
    /// Entries keyed by profile id; nothing removes them, so `Pause` only suspends counters and
    /// drops leases, and a profile keeps its cached state across owner switches.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries;
    /// <summary>
    /// Owner seen by the last `Resolve`; a value difference from the newly resolved owner triggers
    /// `Pause`.
    /// </summary>
    private Owner? _owner;
    /// <summary>
    /// Wall time of the last sample that passed the throttle; it is cleared whenever counting
    /// suspends, so the next sample runs at once.
    /// </summary>
    private DateTimeOffset? _lastAttempt;
    /// <summary>
    /// Guards `_historyScan`, `_historyTicket` and the fields of `HistoryScan`, which the
    /// background scan updates without holding `_gate`.
    /// </summary>
    private readonly object _historySync;
    private HistoryScan? _historyScan;
    private HistoryTicket? _historyTicket;
    /// <summary>
    /// Single-use reset ticket, guarded by `_gate`; `CancelHistory` and every `PreviewReset` clear
    /// it.
    /// </summary>
    private ResetTicket? _resetTicket;
    /// <summary>
    /// Applies a statistics choice recorded in the identity snapshot before any owner existed, then
    /// clears it from the snapshot. It returns quietly when nothing is deferred. The `Current`
    /// closure also requires the identity revision to stay as first read, so any concurrent
    /// identity write voids the step.
    /// </summary>
    internal void ApplyDeferredConsent(Func<bool> scopeCurrent, CancellationToken token = default)
    {
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            var snapshot = identities.Read();
            if (snapshot.DeferredStatisticsAllowed is not { } allowed)
                return;
            var owner = Resolve() ?? throw new LocalFirstUseException("firstUse.evidence_required");
            bool Current() => !work.Token.IsCancellationRequested
                && Scope(scopeCurrent)
                && IsCurrent(owner)
                && identities.Read().Revision == snapshot.Revision;
            if (!Current())
                throw new LocalFirstUseException("firstUse.evidence_required");
            var desired = allowed ? GameplayRecordingConsent.Allowed : GameplayRecordingConsent.Declined;
            var saved = statistics.Read(owner.Profile.Id);
            // `ChangeChoice` enters `_work` and `_gate` again; `lock` is reentrant on the same
            // thread, so the nested lock does not deadlock.
            if (saved.Consent != desired)
            {
                var changed = ChangeChoice(owner.Source.SourceKey, allowed, Current);
                // `ChangeChoice` does not throw on storage failure; it records the code on the
                // entry, so the code is turned into an exception here.
                if (changed.Error is not null)
                    throw new LocalFirstUseException(changed.Error);
            }
            else
            {
                // The stored consent already matches. A lease is still opened, and an entry left
                // in error or with a pending choice is realigned with the unchanged stored record.
                var entry = EntryFor(owner);
                entry.Lease ??= statistics.Open(owner.Profile.Id, () => IsCurrent(owner));
                if (statistics.Read(owner.Profile.Id) != saved)
                    throw new LocalFirstUseException("firstUse.context_changed");
                if (entry.Error is not null || entry.PendingChoice)
                {
                    entry.Counter.Suspend();
                    entry.LastEvidenceAt = null;
                    _lastAttempt = null;
                    entry.Saved = saved;
                    entry.Desired = saved.Consent;
                    entry.PendingChoice = false;
                    entry.Error = null;
                    entry.Counter.Restore(saved.Seconds);
                }
            }
            if (!Current())
                throw new LocalFirstUseException("firstUse.context_changed");
            // Clearing is conditioned on the revision first read and guarded by `Current`, so it
            // cannot remove a choice written by someone else meanwhile.
            identities.ClearDeferredStatistics(snapshot.Revision, Guid.NewGuid().ToString("N"), Current);
        }
    }
    /// <summary>
    /// A null work scope yields "inactive" rather than an exception, so polling callers need no
    /// special handling during retirement.
    /// </summary>
    internal LocalStatisticsChoice ReadConsent(Func<bool> scopeCurrent, CancellationToken token = default)
    {
        using var work = _work.Enter(token);
        if (work is null)
        return new LocalStatisticsChoice("inactive", null, "unknown", null, false);
        lock (_gate)
        {
            return ReadConsentCore(scopeCurrent, work.Token);
        }
    }

    /// <summary>
    /// Clears both keys first, so only a key from the latest read can ever be confirmed. It has
    /// three outcomes: the deferred choice when no owner resolves, a missing-identity state, or the
    /// owner's stored consent with a fresh key.
    /// </summary>
    private LocalStatisticsChoice ReadConsentCore(Func<bool> scopeCurrent, CancellationToken token)
    {
        _issuedConsent = null;
        _deferredConsent = null;
        token.ThrowIfCancellationRequested();
        if (!Scope(scopeCurrent))
            return new LocalStatisticsChoice("unavailable", null, "unknown", null, false);
        var owner = Resolve();
        var snapshot = identities.Read();
        var mode = localMode();
        // Example: no confirmed profile yet, the log is deferred and mode is active, so the choice
        // is stored in the identity snapshot instead of statistics, with 0 seconds reported.
        if (owner is null && snapshot.LogDeferred && mode.Active)
        {
            _deferredConsent = (Guid.NewGuid().ToString("N"), snapshot, mode.Generation, scopeCurrent);
            return new LocalStatisticsChoice(
                snapshot.DeferredStatisticsAllowed is null ? "choiceRequired" : "saved",
                _deferredConsent.Value.Key,
                snapshot.DeferredStatisticsAllowed switch { true => "allowed", false => "declined", _ => "unknown" },
                0, false);
        }
        if (owner is null)
        return new LocalStatisticsChoice(Missing().State, null, "unknown", null, false);
        var entry = EntryFor(owner);
        // `ValidateSaved` compares the cached record with the store; a mismatch sets
        // `revision_conflict`, which shows below as "retryRequired".
        var saved = statistics.Read(owner.Profile.Id);
        ValidateSaved(owner, entry);
        if (!IsCurrent(owner) || !Scope(scopeCurrent))
            return new LocalStatisticsChoice("unavailable", null, "unknown", null, false);
        token.ThrowIfCancellationRequested();
        // Precedence: an error or an unwritten choice gives "retryRequired", then Unknown consent
        // gives "choiceRequired", otherwise "saved".
        var state = entry.Error is not null || entry.PendingChoice
            ? "retryRequired"
            : saved.Consent == GameplayRecordingConsent.Unknown
                ? "choiceRequired"
                : "saved";
        // `Current` re-enters `_work` and `_gate` and may resolve again, which is why ownership
        // and scope are checked once more afterwards.
        var recording = state == "saved"
            && saved.Consent == GameplayRecordingConsent.Allowed
            && Current.Recording;
        if (!IsCurrent(owner) || !Scope(scopeCurrent))
            return new LocalStatisticsChoice("unavailable", null, "unknown", null, false);
        // The key binds the owner, the consent as read and the caller's scope; `ConfirmConsent`
        // rejects it if any of them changed.
        _issuedConsent = new(
            Guid.NewGuid().ToString("N"), owner, saved.Consent,
            scopeCurrent);
        return new LocalStatisticsChoice(
            state, _issuedConsent.Key,
            saved.Consent.ToString().ToLowerInvariant(), saved.Seconds,
            recording);
    }

    /// <summary>
    /// Confirms a choice against the key from the last `ReadConsent`. The deferred key takes
    /// priority, and either key is consumed even when confirmation fails.
    /// </summary>
    internal LocalStatisticsChoice ConfirmConsent(
        string choiceKey,
        bool allowed,
        Func<bool> scopeCurrent,
        CancellationToken token = default)
    {
        if (!LocalFirstUseValidation.Id(choiceKey))
            throw new LocalFirstUseException("firstUse.invalid_request");
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            if (_deferredConsent is { } deferred)
            {
                _deferredConsent = null;
                // Checks the caller's current scope and the scope captured at read time, plus the
                // same mode generation and identity revision.
                bool DeferredCurrent()
                {
                    if (work.Token.IsCancellationRequested || !Scope(scopeCurrent)
                        || !Scope(deferred.ScopeCurrent))
                        return false;
                    var mode = localMode();
                    return mode.Active && mode.Generation == deferred.Generation
                        && identities.Read().Revision == deferred.Snapshot.Revision;
                }
                if (choiceKey != deferred.Key || !DeferredCurrent())
                    throw new LocalFirstUseException("firstUse.context_changed");
                identities.SetDeferredStatistics(
                    deferred.Snapshot.Revision,
                    Guid.NewGuid().ToString("N"),
                    allowed, DeferredCurrent);
                // A fresh read issues a new key, so a repeated confirm with the old key fails.
                return ReadConsentCore(scopeCurrent, work.Token);
            }
            var issued = _issuedConsent;
            _issuedConsent = null;
            bool IssuedCurrent() => issued is not null
                && !work.Token.IsCancellationRequested
                && Scope(scopeCurrent) && Scope(issued.ScopeCurrent)
                && IsCurrent(issued.Owner);
            // Also fails when the stored consent changed after the read, so a confirm cannot
            // overwrite a newer choice.
            if (issued is null || issued.Key != choiceKey
                || !IssuedCurrent()
                || statistics.Read(issued.Owner.Profile.Id).Consent != issued.Consent)
                throw new LocalFirstUseException("firstUse.context_changed");
            // The returned view is ignored: on storage failure `ChangeChoice` leaves
            // `PendingChoice` set, so the following read reports "retryRequired".
            ChangeChoice(
                issued.Owner.Source.SourceKey,
                allowed, IssuedCurrent);
            work.Token.ThrowIfCancellationRequested();
            return !IssuedCurrent()
                ? throw new LocalFirstUseException("firstUse.context_changed")
                : ReadConsentCore(scopeCurrent, work.Token);
        }
    }
    /// <summary>
    /// Any exception from a scope delegate counts as out of scope rather than propagating.
    /// </summary>
    private static bool Scope(Func<bool> current)
    {
        try { return current(); } catch { return false; }
    }

    public LocalGameplayTimeRuntime(
        LocalFirstUseStore identities,
        LocalGameplayTimeStore statistics,
        LocalGameLogRuntime game,
        Func<(bool Active, long Generation)> localMode,
        TimeProvider? time = null)
    {
        this.identities = identities;
        this.statistics = statistics;
        this.game = game;
        this.localMode = localMode;
        _gate = new();
        _work = new();
        // The time provider is injectable so freshness and throttle checks can run on a controlled
        // clock.
        _time = time ?? TimeProvider.System;
        _entries = [];
        _historySync = new();
    }

    /// <summary>
    /// Matches by reference identity, not by value.
    /// </summary>
    internal bool IsFor(LocalGameLogRuntime value)
    {
        return ReferenceEquals(value, game);
    }

    internal LocalGameLogView Recognition => game.Current;

    /// <summary>
    /// Projects the owner's state for display. States are checked in order: unavailable,
    /// choiceRequired, declined, listeningStopped, then ready or waiting. A
    /// `LocalFirstUseException` while resolving pauses all counting and reports "unavailable".
    /// </summary>
    internal LocalGameplayTimeView Current
    {
        get
        {
            using var work = _work.Enter(default);
            if (work is null)
            {
                return new LocalGameplayTimeView("inactive", null, "unknown",
                    null, null, false, null);
            }
            lock (_gate)
            {
                try
                {
                    var owner = Resolve();
                    if (owner is null) return Missing();
                    var entry = EntryFor(owner);
                    ValidateSaved(owner, entry);
                    if (!IsCurrent(owner)) return new LocalGameplayTimeView(
                        "unavailable", null, "unknown", null, null, false, null);
                    var log = game.Current;
                    // Example: consent Allowed and listening on, but the log view is older than 10
                    // seconds, so `ValidView` fails and the state is "waiting".
                    var state = entry.Error is not null
                        ? "unavailable"
                        : entry.Desired == GameplayRecordingConsent.Unknown
                            ? "choiceRequired"
                            : entry.Desired == GameplayRecordingConsent.Declined
                                ? "declined"
                                : owner.Source.ListeningEnabled != true
                                    ? "listeningStopped"
                                    : ValidView(log, owner)
                                        ? "ready" : "waiting";
                    // Recording is reported only when the log itself is "ready", not "notRunning",
                    // and the counter is running.
                    return IsCurrent(owner)
                        ? Projection(state, owner, entry,
                            state == "ready" && log.State == "ready"
                            && entry.Counter.IsRecording)
                        : new LocalGameplayTimeView(
                            "unavailable", null, "unknown", null, null, false,
                            null);
                }
                catch (LocalFirstUseException)
                {
                    Pause();
                    return new LocalGameplayTimeView(
                        "unavailable", null, "unknown", null, null, false, null);
                }
            }
        }
    }

    internal LocalGameplayTimeView ApplyConsent(string sourceKey, bool allowed)
    {
        return ChangeChoice(sourceKey, allowed);
    }

    /// <summary>
    /// Passing null keeps the recorded desire and rewrites it or the stored consent, clearing a
    /// previous storage error.
    /// </summary>
    internal LocalGameplayTimeView Retry(string sourceKey)
    {
        return ChangeChoice(sourceKey, null);
    }

    /// <summary>
    /// Writes a consent choice, or with null re-saves the current one. The counter is suspended
    /// first so no sample lands mid-change. `admitted` is an extra caller guard checked before and
    /// during the write.
    /// </summary>
    private LocalGameplayTimeView ChangeChoice(
        string sourceKey, bool? allowed, Func<bool>? admitted = null)
    {
        using var work = _work.Enter(default)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            _issuedConsent = null;
            var owner = Resolve();
            if (owner is null || owner.Source.SourceKey != sourceKey)
                throw new LocalFirstUseException("firstUse.evidence_required");
            var entry = EntryFor(owner);
            entry.Counter.Suspend();
            entry.LastEvidenceAt = null;
            _lastAttempt = null;
            if (allowed is not null)
            {
                entry.Desired = allowed.Value
                    ? GameplayRecordingConsent.Allowed
                    : GameplayRecordingConsent.Declined;
                // The flag stays set until the write succeeds, so a failed write is retried with
                // the same answer.
                entry.PendingChoice = true;
            }
            try
            {
                if (!IsCurrent(owner) || admitted?.Invoke() == false)
                    throw new LocalFirstUseException("firstUse.context_changed");
                var current = statistics.Read(owner.Profile.Id);
                // Example: store holds 120 seconds and the counter 125, so 125 is written and no
                // counted time is lost.
                var seconds = Math.Max(current.Seconds, entry.Counter.Seconds);
                // With no pending choice (a retry), the stored consent is rewritten unchanged.
                var consent = entry.PendingChoice
                    ? entry.Desired
                    : current.Consent;
                // Unknown means no decision was ever made: nothing is written, and the entry is
                // resynced to the store.
                if (consent == GameplayRecordingConsent.Unknown)
                {
                    entry.Saved = current;
                    entry.Desired = consent;
                    entry.Counter.Restore(current.Seconds);
                    entry.Error = null;
                    return Current;
                }
                entry.Lease ??= statistics.Open(
                    owner.Profile.Id, () => IsCurrent(owner));
                // The first-recorded time falls back to the cached record's value when the store
                // has none.
                entry.Saved = entry.Lease.Save(current, current with
                {
                    Consent = consent,
                    Seconds = seconds,
                    FirstRecordedAt = current.FirstRecordedAt ?? entry.Saved?.FirstRecordedAt
                }, () => IsCurrent(owner) && (admitted?.Invoke() ?? true));
                entry.Desired = consent;
                entry.PendingChoice = false;
                entry.Error = null;
                entry.Counter.Restore(seconds);
            }
            catch (LocalFirstUseException error)
            {
                // Irregular statistics storage must not discard the user's
                // explicit answer to the log-reading question.
                Fail(entry, error);
            }
            // Returned outside the try, so a failure still yields a view carrying the entry's
            // error code.
            return Current;
        }
    }

    /// <summary>
    /// Timer-driven sampling step. `TryEnter` skips the tick when the gate is busy instead of
    /// blocking behind a user operation. Any condition that forbids counting suspends the counter
    /// and clears evidence, so a later resume starts a new interval.
    /// </summary>
    internal void Sample()
    {
        using var work = _work.Enter(default);
        if (work is null || !Monitor.TryEnter(_gate))
            return;
        try
        {
            var owner = Resolve();
            if (owner is null)
            {
                Pause();
                return;
            }
            var entry = EntryFor(owner);
            if (entry.Error is not null || entry.PendingChoice
                || entry.Desired != GameplayRecordingConsent.Allowed
                || owner.Source.ListeningEnabled != true)
            {
                entry.Counter.Suspend();
                entry.LastEvidenceAt = null;
                _lastAttempt = null;
                return;
            }
            var observed = _time.GetUtcNow();
            var view = game.Current;
            if (!ValidView(view, owner))
            {
                entry.Counter.Suspend();
                entry.LastEvidenceAt = null;
                _lastAttempt = null;
                return;
            }
            // Sampling at most every five seconds is ample resolution for
            // the counter.
            if (_lastAttempt is { } previous && observed >= previous
                && observed - previous < TimeSpan.FromSeconds(5))
                return;
            _lastAttempt = observed;
            // Evidence must be strictly newer than the last accepted timestamp; a missing or
            // repeated one suspends the counter, and the next newer timestamp starts fresh.
            if (view.ObservedAt is not { } evidence
                || entry.LastEvidenceAt is { } previousEvidence
                && evidence <= previousEvidence)
            {
                entry.Counter.Suspend();
                entry.LastEvidenceAt = null;
                return;
            }
            if (!IsCurrent(owner))
            {
                Pause();
                return;
            }
            try
            {
                ValidateSaved(owner, entry);
                if (entry.Error is not null) return;
                entry.Lease ??= statistics.Open(
                    owner.Profile.Id, () => IsCurrent(owner));
                // The counter is told whether the game is running ("ready") or not ("notRunning")
                // at the evidence time.
                entry.Counter.Observe(view.State == "ready", evidence);
                entry.LastEvidenceAt = evidence;
                var saved = entry.Saved;
                // The first-recorded time is set once, from the first evidence taken while the
                // game was running.
                var next = saved with
                {
                    Seconds = entry.Counter.Seconds,
                    FirstRecordedAt = saved.FirstRecordedAt
                        ?? (view.State == "ready" ? evidence : default(DateTimeOffset?)),
                };
                // The store is written only on change, and only if the log view is still the one
                // just used.
                if (next != saved)
                {
                    entry.Saved = entry.Lease.Save(saved, next,
                        () => IsCurrent(owner) && game.Current == view
                             && IsCurrent(owner));
                }
                if (!IsCurrent(owner)) Pause();
            }
            catch (LocalFirstUseException error)
            {
                Fail(entry, error);
            }
            catch (Exception error)
                when (error is OverflowException or ArgumentException)
            {
                // A damaged or replaced profile file invalidates only
                // statistics, never the already published recognition or
                // active profile.
                Fail(entry, new(
                    "firstUse.statistics_unavailable"));
            }
        }
        catch (LocalFirstUseException)
        {
            // A transient identity-state failure pauses statistics.
            Pause();
        }
        finally
        {
            // Reached only after a successful `TryEnter`, so each exit pairs with an acquired
            // lock.
            Monitor.Exit(_gate);
        }
    }

    /// <summary>
    /// Creates and caches an entry on first use, loading the stored record into it. The entry is
    /// added before the read, so a read failure leaves it cached with its error and a null `Saved`.
    /// </summary>
    private Entry EntryFor(Owner owner)
    {
        if (!_entries.TryGetValue(owner.Profile.Id, out var entry))
        {
            entry = new Entry();
            _entries.Add(owner.Profile.Id, entry);
            try
            {
                entry.Saved = statistics.Read(owner.Profile.Id);
                entry.Desired = entry.Saved.Consent;
                entry.Counter.Restore(entry.Saved.Seconds);
            }
            catch (LocalFirstUseException error)
            {
                Fail(entry, error);
            }
        }
        return entry;
    }

    /// <summary>
    /// Skipped for entries already in error or never loaded. Errors stay until `ChangeChoice` or
    /// `ApplyDeferredConsent` clear them.
    /// </summary>
    private void ValidateSaved(Owner owner, Entry entry)
    {
        if (entry.Error is not null || entry.Saved is null) return;
        try
        {
            if (statistics.Read(owner.Profile.Id) != entry.Saved)
                Fail(entry, new("firstUse.revision_conflict"));
        }
        catch (LocalFirstUseException error)
        {
            Fail(entry, error);
        }
    }

    /// <summary>
    /// Yields an owner only while mode is active with a non-negative generation and work is open.
    /// Owners are compared with record value equality, so any change of generation, source or
    /// profile counts as a switch.
    /// </summary>
    private Owner? Resolve()
    {
        var mode = Mode();
        var owner = mode.Active && mode.Generation >= 0 && !_work.IsClosed
            ? From(identities.Read(), mode.Generation)
            : null;
        if (_owner != owner)
        {
            // The available profile's evidence prerequisites are part of the
            // owner. Switching back to an existing account must not revive and
            // publish old Handles until that account logs again.
            Pause();
            _owner = owner;
        }
        return owner;
    }

    /// <summary>
    /// Reads the mode before and after the identity read, and checks retirement at both ends, so a
    /// change during the read fails the check. Errors count as not current.
    /// </summary>
    private bool IsCurrent(Owner owner)
    {
        try
        {
            var mode = Mode();
            return !_work.IsClosed && mode is { Active: true } && mode.Generation == owner.Generation
                && From(identities.Read(), mode.Generation) == owner
                && Mode() == mode && !_work.IsClosed;
        }
        catch (LocalFirstUseException) { return false; }
    }

    /// <summary>
    /// An owner needs the selected source to have a confirmed profile, not need fresh game
    /// evidence, and that profile to be the active one.
    /// </summary>
    private static Owner? From(LocalFirstUseSnapshot snapshot, long generation)
    {
        var source = snapshot.Sources.SingleOrDefault(s =>
            s.SourceKey == snapshot.SelectedSourceKey);
        var profile = snapshot.Profiles.SingleOrDefault(p =>
            p.Id == source?.ConfirmedProfileId);
        return source is null || profile is null || source.NeedsFreshGameEvidence
            || snapshot.ActiveProfileId != profile.Id
            ? null : new Owner(generation, source, profile);
    }

    /// <summary>
    /// Example: log observed at 10:00:00, now 10:00:09, so fresh; at 10:00:11, stale; an
    /// observation stamped in the future is stale too. For "notRunning" the handle is not compared;
    /// otherwise it must match case-insensitively.
    /// </summary>
    private bool ValidView(
        LocalGameLogView view, Owner owner)
    {
        var fresh = view.SourceKey == owner.Source.SourceKey
            && view.Version == owner.Source.Version
            && view.ListeningEnabled == true
            && view.State is "ready" or "notRunning"
            && view.ObservedAt is { } observed
            && _time.GetUtcNow() >= observed
            && _time.GetUtcNow() - observed <= TimeSpan.FromSeconds(10);
        return fresh && (view.State == "notRunning"
            || owner.Profile.Handle.Equals(view.Handle,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "inactive" when mode is off, "unavailable" for a negative generation, otherwise
    /// "needsIdentity".
    /// </summary>
    private LocalGameplayTimeView Missing()
    {
        var mode = Mode();
        return new(!mode.Active ? "inactive" : mode.Generation < 0 ? "unavailable" : "needsIdentity", null,
            "unknown", null, null, false, null);
    }

    /// <summary>
    /// The counter's seconds are reported only once a stored record is loaded; the stored seconds
    /// are reported separately.
    /// </summary>
    private static LocalGameplayTimeView Projection(
        string state, Owner owner, Entry entry, bool recording)
    {
        return new(state, owner!.Source.SourceKey, entry.Desired.ToString().ToLowerInvariant(),
            entry.Saved is null ? null : entry.Counter.Seconds, entry.Saved?.Seconds,
            recording, entry.Error);
    }

    /// <summary>
    /// Leaves `Desired` and `PendingChoice` untouched, so the user's choice survives for a retry.
    /// </summary>
    private static void Fail(Entry entry, LocalFirstUseException error)
    {
        entry.Counter.Suspend();
        entry.LastEvidenceAt = null;
        entry.Error = error.Code;
    }

    private (bool Active, long Generation) Mode()
    {
        try { return localMode(); }
        catch { throw new LocalFirstUseException("firstUse.context_changed"); }
    }

    /// <summary>
    /// Cancels history work and drops all tickets, suspends every counter and releases leases;
    /// entries stay cached.
    /// </summary>
    private void Pause()
    {
        _issuedConsent = null;
        CancelHistory();
        foreach (var entry in _entries.Values)
        {
            entry.Counter.Suspend();
            entry.LastEvidenceAt = null;
            entry.Lease?.Dispose();
            entry.Lease = null;
        }
        _lastAttempt = null;
    }
    /// <summary>
    /// Also forgets `_owner`, so the next `Resolve` treats any owner as a switch.
    /// </summary>
    internal void Suspend()
    {
        lock (_gate) { Pause(); _owner = null; }
    }
    /// <summary>
    /// Closes the work guard before suspending; `Resolve` and `IsCurrent` check `IsClosed`, so no
    /// owner resolves afterwards.
    /// </summary>
    internal async Task RetireAsync()
    {
        await _work.Close().ConfigureAwait(false);
        Suspend();
    }

    private sealed record Owner(long Generation, LocalFirstUseSource Source, LocalDeviceProfile Profile);

    /// <summary>
    /// Ties history scans, previews and reset tickets to generation, source key, log path, version,
    /// profile id and handle (case-insensitive); other source or profile fields may change without
    /// voiding them.
    /// </summary>
    private static bool SameHistoryOwner(Owner left, Owner right)
        => left.Generation == right.Generation
            && left.Source.SourceKey == right.Source.SourceKey
            && left.Source.LogPath == right.Source.LogPath
            && left.Source.Version == right.Source.Version
            && left.Profile.Id == right.Profile.Id
            && left.Profile.Handle.Equals(
                right.Profile.Handle, StringComparison.OrdinalIgnoreCase);

    internal LocalHistoryImport ReadHistory(
        Func<bool> scopeCurrent, CancellationToken token = default)
    {
        using var work = _work.Enter(token);
        if (work is null)
            return new LocalHistoryImport(
                "inactive", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        lock (_gate)
            return ReadHistoryCore(
                scopeCurrent, work.Token, out _, out _);
    }

    /// <summary>
    /// The out values are set only when "available" is returned; `StartHistoryScan` relies on this
    /// to start a scan.
    /// </summary>
    private LocalHistoryImport ReadHistoryCore(
        Func<bool> scopeCurrent, CancellationToken token,
        out Owner? owner, out LocalGameplayTimeSaved? saved)
    {
        owner = null;
        saved = null;
        token.ThrowIfCancellationRequested();
        if (!Scope(scopeCurrent))
            return new(
                "unavailable", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        var resolved = Resolve();
        if (resolved is null)
            return new(Missing().State, null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        var entry = EntryFor(resolved);
        var current = statistics.Read(resolved.Profile.Id);
        ValidateSaved(resolved, entry);
        if (!IsCurrent(resolved) || !Scope(scopeCurrent))
            return new(
                "unavailable", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        token.ThrowIfCancellationRequested();
        // A completed import wins over any scan or preview state.
        if (current.HistoryImportedAt is not null)
            return Imported(current);
        lock (_historySync)
        {
            // A running scan for the same owner is reported first; otherwise an unexpired ticket
            // whose first-recorded time still matches the store is shown again.
            if (_historyScan is { } scan && scan.Result is null
                && SameHistoryOwner(scan.Owner, resolved))
            {
                return Scanning(scan);
            }
            if (_historyTicket is { } ticket
                && SameHistoryOwner(ticket.Owner, resolved)
                && ticket.ExpiresAt > _time.GetUtcNow()
                && ticket.FirstRecordedAt == current.FirstRecordedAt)
                return Preview(ticket);
        }
        if (entry.Error is not null)
            return new(
                "unavailable", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        if (entry.PendingChoice || current.Consent != GameplayRecordingConsent.Allowed)
            return new("recordingRequired", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        owner = resolved;
        saved = current;
        return new("available", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
    }

    /// <summary>
    /// Starts a background scan when history is available and returns its first progress view. The
    /// cutoff is the stored first-recorded time, or now if recording never started.
    /// </summary>
    internal LocalHistoryImport StartHistoryScan(
        Func<bool> scopeCurrent, CancellationToken token = default)
    {
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        HistoryScan scan;
        DateTimeOffset cutoff;
        DateTimeOffset? firstRecorded;
        lock (_gate)
        {
            var prepared = ReadHistoryCore(
                scopeCurrent, work.Token, out var owner, out var saved);
            if (prepared.State != "available" || owner is null || saved is null)
                return prepared;
            firstRecorded = saved.FirstRecordedAt;
            cutoff = firstRecorded ?? _time.GetUtcNow();
            lock (_historySync)
            {
                // A new scan cancels any earlier one and drops its preview, so at most one scan
                // and one ticket exist.
                _historyScan?.Cancel();
                _historyTicket = null;
                scan = new HistoryScan(owner);
                _historyScan = scan;
            }
        }
        // Fire-and-forget: the result lands in `scan.Result`, and callers poll with
        // `ReadHistoryScan` using the scan id.
        _ = Task.Run(() => RunHistoryScan(
            scan, cutoff, firstRecorded, scopeCurrent));
        // A very fast scan may already have finished, in which case its result is returned
        // directly.
        lock (_historySync) return scan.Result ?? Scanning(scan);
    }

    /// <summary>
    /// Background scan body; it enters `_work` on its own because it outlives the caller's scope.
    /// The linked token stops on either a scan cancel or a work cancel. A result is always stored
    /// at the end, whatever the outcome.
    /// </summary>
    private async Task RunHistoryScan(
        HistoryScan scan, DateTimeOffset cutoff,
        DateTimeOffset? firstRecorded, Func<bool> scopeCurrent)
    {
        using var work = _work.Enter(default);
        LocalHistoryImport result;
        if (work is null)
            result = new(
                "contextChanged", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
        else
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                scan.Cancellation.Token, work.Token))
            try
            {
                var token = linked.Token;
                // Progress callback; losing scope throws a cancellation, which the catch below
                // reports as "contextChanged".
                void Report(GameplayHistoryProgress value)
                {
                    if (!work.IsCurrent || !Scope(scopeCurrent))
                        throw new OperationCanceledException(token);
                    lock (_historySync) scan.Progress = value;
                }
                var source = scan.Owner.Source;
                // Scanning may read many log files, so it runs on the
                // thread pool.
                var preview = await Task.Run(() => GameplayHistoryScanner.Scan(
                    source.LogPath, scan.Owner.Profile.Handle,
                    cutoff, token, Report), token).ConfigureAwait(false);
                // Ownership, consent and first-recorded time may have changed during the scan, so
                // they are checked again before any ticket is issued.
                lock (_gate)
                {
                    if (!work.IsCurrent || !Scope(scopeCurrent)
                        || Resolve() is not { } owner
                        || !SameHistoryOwner(owner, scan.Owner)
                        || !IsCurrent(owner))
                    {
                        result = new(
                            "contextChanged", null, null, 0, 0, 0, 0,
                            null, null, 0, 0, 0);
                    }
                    else
                    {
                        var saved = statistics.Read(owner.Profile.Id);
                        if (saved.HistoryImportedAt is not null)
                            result = Imported(saved);
                        else if (saved.Consent !=
                            GameplayRecordingConsent.Allowed)
                            result = new(
                                "recordingRequired", null, null, 0, 0, 0, 0,
                                null, null, 0, 0, 0);
                        else if (saved.FirstRecordedAt
                                 != firstRecorded)
                            result = new(
                                "previewExpired", null, null, 0, 0, 0, 0,
                                null, null, 0, 0, 0);
                        else
                        {
                            var ticket = new HistoryTicket(
                                Guid.NewGuid().ToString("N"), owner,
                                firstRecorded, cutoff,
                                _time.GetUtcNow().Add(HistoryPreviewLifetime), preview);
                            lock (_historySync)
                            {
                                // A preview that finishes after its scan was cancelled or replaced
                                // is discarded.
                                if (scan.Cancelled || _historyScan != scan)
                                    result = new(
                                        "cancelled", null, null, 0, 0, 0, 0,
                                        null, null, 0, 0, 0);
                                else
                                {
                                    _historyTicket = ticket;
                                    result = Preview(ticket);
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = !work.IsCurrent || !Scope(scopeCurrent)
                    ? new("contextChanged", null, null, 0, 0, 0, 0,
                        null, null, 0, 0, 0)
                    : new("cancelled", null, null, 0, 0, 0, 0,
                        null, null, 0, 0, 0);
            }
            catch (GameplayTimeException error)
            {
                // Scanner error codes map to user-facing states; unknown codes become
                // "unavailable".
                result = new(error.Code switch
                {
                    "gameplay.history_path" => "path",
                    "gameplay.history_empty" => "empty",
                    "gameplay.history_limit" => "limit",
                    _ => "unavailable",
                }, null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            }
            catch (Exception)
            {
                result = new("unavailable", null, null, 0, 0, 0, 0,
                    null, null, 0, 0, 0);
            }
        // The result is published and the token source disposed together, so a later `Cancel`
        // finds it disposed and ignores that.
        lock (_historySync)
        {
            scan.Result = result;
            scan.Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Polls, and can cancel, the latest scan by id; older ids get "previewExpired". Ownership is
    /// checked only while the scan runs, so a finished result is still returned.
    /// </summary>
    internal LocalHistoryImport ReadHistoryScan(
        string scanId, bool cancel, Func<bool> scopeCurrent,
        CancellationToken token = default)
    {
        if (!LocalFirstUseValidation.Id(scanId))
            throw new LocalFirstUseException("firstUse.invalid_request");
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_historySync)
        {
            if (_historyScan is not { } scan || scan.Id != scanId)
                return new("previewExpired", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            if (!Scope(scopeCurrent)
                || (!IsCurrent(scan.Owner) && scan.Result is null))
            {
                scan.Cancel();
                return new("contextChanged", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            }
            if (cancel && scan.Result is null) scan.Cancel();
            // A preview from a scan cancelled in the meantime is turned into "cancelled", and its
            // ticket is dropped.
            if (scan.Result is { } result)
                return scan.Cancelled && result.State == "preview"
                    ? (_historyTicket = null, new LocalHistoryImport(
                        "cancelled", null, null, 0, 0, 0, 0, null, null, 0, 0, 0)).Item2
                    : result;
            return Scanning(scan);
        }
    }

    /// <summary>
    /// Imports the previewed history once. The preview ticket is single-use; the previewed seconds
    /// are added to the stored total and kept as its historical part.
    /// </summary>
    internal LocalHistoryImport ConfirmHistory(
        string previewId, Func<bool> scopeCurrent,
        CancellationToken token = default)
    {
        // The ticket is taken out before any check below, so a failed confirmation still consumes
        // it.
        if (!LocalFirstUseValidation.Id(previewId))
            throw new LocalFirstUseException("firstUse.invalid_request");
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            work.Token.ThrowIfCancellationRequested();
            HistoryTicket? ticket;
            lock (_historySync)
            {
                ticket = _historyTicket;
                _historyTicket = null;
            }
            if (!Scope(scopeCurrent) || Resolve() is not { } owner
                || !IsCurrent(owner))
                return new("contextChanged", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            var entry = EntryFor(owner);
            ValidateSaved(owner, entry);
            var current = statistics.Read(owner.Profile.Id);
            if (current.HistoryImportedAt is not null)
                return Imported(current);
            // The preview must be this owner's, unexpired, and cut at the first-recorded time that
            // is still stored, so no second is counted twice.
            if (ticket is null || ticket.Id != previewId
                || !SameHistoryOwner(ticket.Owner, owner)
                || ticket.ExpiresAt <= _time.GetUtcNow()
                || ticket.FirstRecordedAt != current.FirstRecordedAt)
                return new("previewExpired", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            if (entry.Error is not null)
                return new("unavailable", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            if (entry.PendingChoice || current.Consent != GameplayRecordingConsent.Allowed)
                return new("recordingRequired", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            var historical = ticket.Preview.Seconds;
            // Example: store 3600, counter 3620, preview 7200, so 10820 is saved with 7200 as the
            // historical part.
            var seconds = Math.Max(current.Seconds, entry.Counter.Seconds) + historical;
            try
            {
                entry.Lease ??= statistics.Open(
                    owner.Profile.Id, () => IsCurrent(owner));
                entry.Saved = entry.Lease.Save(current, current with
                {
                    Seconds = seconds,
                    // The cutoff marks where the history ends and live recording begins.
                    FirstRecordedAt = current.FirstRecordedAt ?? ticket.Cutoff,
                    HistoryImportedAt = _time.GetUtcNow(),
                    HistoricalSeconds = historical,
                    ImportReceipt = ticket.Id,
                }, () => !work.Token.IsCancellationRequested
                         && Scope(scopeCurrent) && IsCurrent(owner));
            }
            catch (LocalFirstUseException error)
            {
                Fail(entry, error);
                return new("unavailable", null, null, 0, 0, 0, 0, null, null, 0, 0, 0);
            }
            // Rebase keeps an open sample, so live counting goes on from the new total.
            entry.Counter.Rebase(seconds);
            return Imported(entry.Saved);
        }
    }

    /// <summary>
    /// `_resetTicket` is cleared outside `_historySync` because `_gate` guards it; both callers
    /// hold `_gate`.
    /// </summary>
    private void CancelHistory()
    {
        lock (_historySync)
        {
            _historyScan?.Cancel();
            _historyTicket = null;
        }
        _resetTicket = null;
    }

    private static LocalHistoryImport Imported(LocalGameplayTimeSaved saved)
        => new("imported", null, null, 0, 0, 0, 0, null, null, 0, 0, 0,
            saved.HistoricalSeconds, saved.HistoryImportedAt);

    /// <summary>
    /// The phase reads "cancelling" once cancel was requested but the scan has not finished.
    /// </summary>
    private static LocalHistoryImport Scanning(HistoryScan scan)
        => new("scanning", scan.Id,
            scan.Cancelled ? "cancelling" : scan.Progress.Phase,
            scan.Progress.ProcessedFiles, scan.Progress.TotalFiles,
            scan.Progress.ReadBytes, scan.Progress.TotalBytes,
            null, null, 0, 0, 0);

    private static LocalHistoryImport Preview(HistoryTicket ticket)
        => new("preview", null, null, 0, 0, 0, 0,
            ticket.Id, ticket.Preview.Seconds, ticket.Preview.Sessions,
            ticket.Preview.IncompleteSessions, ticket.Preview.SkippedFiles);

    /// <summary>
    /// Issues a reset ticket showing what would be cleared. "empty" means nothing is stored, or
    /// zero seconds with no import. The total shown is the larger of the stored and counted
    /// seconds.
    /// </summary>
    internal LocalResetView PreviewReset(
        Func<bool> scopeCurrent,
        CancellationToken token = default)
    {
        using var work = _work.Enter(token);
        if (work is null)
            return new LocalResetView("inactive", null, null, null);
        lock (_gate)
        {
            _resetTicket = null;
            work.Token.ThrowIfCancellationRequested();
            if (!Scope(scopeCurrent))
                return new(
                    "unavailable", null, null, null);
            var resolved = Resolve();
            if (resolved is null)
                return new(
                    Missing().State, null, null, null);
            var entry = EntryFor(resolved);
            var saved = statistics.Read(resolved.Profile.Id);
            ValidateSaved(resolved, entry);
            if (!IsCurrent(resolved) || !Scope(scopeCurrent))
                return new(
                    "unavailable", null, null, null);
            if (entry.Error is not null)
                return new(
                    "unavailable", null, null, null);
            if (saved.Revision == 0
                || (saved.Seconds == 0
                    && saved.HistoryImportedAt is null))
                return new(
                    "empty", null, 0, 0);
            var ticket = new ResetTicket(
                Guid.NewGuid().ToString("N"), resolved,
                _time.GetUtcNow().Add(HistoryPreviewLifetime));
            _resetTicket = ticket;
            return new("ready", ticket.Id,
                Math.Max(saved.Seconds, entry.Counter.Seconds),
                saved.HistoricalSeconds ?? 0);
        }
    }

    internal LocalResetView ConfirmReset(
        string resetId, Func<bool> scopeCurrent,
        CancellationToken token = default)
    {
        if (!LocalFirstUseValidation.Id(resetId))
            throw new LocalFirstUseException("firstUse.invalid_request");
        using var work = _work.Enter(token)
            ?? throw new LocalFirstUseException("firstUse.context_changed");
        lock (_gate)
        {
            work.Token.ThrowIfCancellationRequested();
            // The ticket is single-use whether its owner later passes the
            // current checks or disappears during the two-step navigation.
            var ticket = _resetTicket;
            _resetTicket = null;
            if (!Scope(scopeCurrent) || Resolve() is not { } owner
                || !IsCurrent(owner))
                return new("contextChanged", null, null, null);
            if (ticket is null || ticket.Id != resetId
                || !SameHistoryOwner(ticket.Owner, owner)
                || ticket.ExpiresAt <= _time.GetUtcNow())
                return new(
                    "previewExpired", null, null, null);
            var entry = EntryFor(owner);
            ValidateSaved(owner, entry);
            if (entry.Error is not null)
                return new(
                    "unavailable", null, null, null);
            var current = statistics.Read(owner.Profile.Id);
            // Revision 0 means no record was ever written, so the reset is reported as done
            // without writing.
            if (current.Revision == 0)
                return new("reset", null, 0, null);
            // Cancelling first stops a pending scan or preview from importing into the cleared
            // totals.
            CancelHistory();
            try
            {
                entry.Lease ??= statistics.Open(
                    owner.Profile.Id, () => IsCurrent(owner));
                entry.Saved = entry.Lease.Reset(
                    current,
                    () => !work.Token.IsCancellationRequested
                          && Scope(scopeCurrent) && IsCurrent(owner));
            }
            catch (LocalFirstUseException)
            {
                // The reset call failed, but the write may still have landed; it counts as done
                // only if the stored revision advanced to zero seconds with no import.
                LocalGameplayTimeSaved stored;
                try
                {
                    stored = statistics.Read(owner.Profile.Id);
                }
                catch (LocalFirstUseException)
                {
                    return new(
                        "unavailable", null, null, null);
                }
                if (stored.Revision <= current.Revision
                    || stored.Seconds != 0
                    || stored.HistoryImportedAt is not null)
                    return new("unavailable", null, null, null);
                entry.Saved = stored;
            }
            // The counter restarts from zero, and `LastEvidenceAt` is cleared so the next sample
            // starts a fresh interval.
            entry.Counter.Restore(0);
            entry.LastEvidenceAt = null;
            return new("reset", null, 0, null);
        }
    }

    /// <summary>
    /// Lifetime of both history preview tickets and reset tickets.
    /// </summary>
    private static readonly TimeSpan HistoryPreviewLifetime =
        TimeSpan.FromMinutes(5);

    private sealed record ConsentIssued(
        string Key,
        Owner Owner,
        GameplayRecordingConsent Consent,
        Func<bool> ScopeCurrent);

    /// <summary>
    /// Per-profile state. `Saved` mirrors the last known store record, `Desired` is the user's
    /// consent, and `PendingChoice` marks a choice not yet written. `Error` holds a sticky code
    /// that stops counting.
    /// </summary>
    private sealed class Entry
    {
        internal LocalGameplayTimeStore.Lease? Lease;
        internal readonly GameplayTimeSampleCounter Counter = new();
        internal LocalGameplayTimeSaved? Saved;
        internal GameplayRecordingConsent Desired = GameplayRecordingConsent.Unknown;
        internal bool PendingChoice;
        internal DateTimeOffset? LastEvidenceAt;
        internal string? Error;
    }

    private sealed record HistoryTicket(
        string Id,
        Owner Owner,
        DateTimeOffset? FirstRecordedAt,
        DateTimeOffset Cutoff,
        DateTimeOffset ExpiresAt,
        GameplayHistoryPreview Preview);

    /// <summary>
    /// All mutable fields are read and written under `_historySync`. `Result` is set exactly once
    /// when `RunHistoryScan` ends.
    /// </summary>
    private sealed class HistoryScan
    {
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal readonly Owner Owner;
        internal readonly CancellationTokenSource Cancellation = new();
        internal GameplayHistoryProgress Progress
            = new("checking", 0, 0, 0, 0);
        internal LocalHistoryImport? Result;
        internal bool Cancelled;
        public HistoryScan(Owner owner)
        {
            Owner = owner;
        }

        internal void Cancel()
        {
            Cancelled = true;
            // The source is disposed once the scan has finished.
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    private sealed record ResetTicket(
        string Id,
        Owner Owner,
        DateTimeOffset ExpiresAt);
}
