/*
 * Folds a stream of fleet events into per-account contract run records and saves them through a
 * leased achievement store. Observe wraps ObserveRuns, and on any failure it marks the owner
 * broken, replays the contract events to the history observer with blank runs, and rethrows.
 * ObserveRuns updates deaths, acceptance, objectives and outcome for each run keyed by mission id.
 * Objective and End derive the arrival time and a pending completion observation. Writes to
 * records and history are best effort and are logged, and the return value reports whether any run
 * gained a pending observation.
 */
using GarreRa.Core.Events;
using GarreRa.Core.Achievements;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;
using System.Linq;

namespace GarreRa.HostRuntime.Achievements;

internal sealed record ContractStageRule(string[] TravelTexts, ContractRequiredStage[] RequiredStages) {
    /// <summary>
    /// Only contracts in the policy set get a rule: two fixed travel texts and no required stages;
    /// every other contract gets null.
    /// </summary>
    internal static ContractStageRule? For(string contract) =>
        ContractAchievementPolicy.TsgContracts.Contains(contract) ? new(["前往 QV 采矿站", "Go to QV Mining Station"], []) : null;
    /// <summary>
    /// Trailing spaces and ASCII or full-width colons are trimmed before a case-insensitive
    /// comparison, so the travel text followed by " :" still matches.
    /// </summary>
    internal bool IsTravel(string? text) => text != null && TravelTexts.Any(t => text.TrimEnd(' ', ':', '：').Equals(t, StringComparison.OrdinalIgnoreCase));
}
internal sealed class ContractRunTracker(ContractAchievementStore store, Func<string, ContractStageRule?>? rules = null, ContractRecordStore? records = null, LocalContractHistory? history = null) {
    readonly Func<string, ContractStageRule?> _rules = rules ?? ContractStageRule.For;
    /// <summary>
    /// A new identifier for each tracker instance; runs stamped with another value were accepted
    /// under an earlier instance and can't be proven complete.
    /// </summary>
    readonly Guid _readingPeriod = Guid.NewGuid();
    /// <summary>
    /// Owners whose last observation failed; on their next pass, open accepted runs get Gap set,
    /// which blocks proof in End.
    /// </summary>
    readonly HashSet<BridgeAccountContext> _broken = [];
    /// <summary>
    /// Reset on each Observe; after one history failure, later history calls in the same pass are
    /// skipped.
    /// </summary>
    bool _historyFailed;
    internal bool NeedsFlush(BridgeAccountContext owner) => _broken.Contains(owner);
    internal void Break(BridgeAccountContext owner) { if (owner is not null) _broken.Add(owner); }
    internal bool Observe(BridgeAccountContext owner, string? handleHash, IReadOnlyList<(FleetEvent Event, bool Live)> events, Func<bool> current, bool ownershipCovered = false, bool continuationOnly = false, long? historyRevision = null) {
        _historyFailed = false;
        try { return ObserveRuns(owner, handleHash, events, current, ownershipCovered, continuationOnly, historyRevision); }
        catch {
            // Each replayed event counts as live unless it is an acceptance in continuation mode;
            // the original exception is then rethrown.
            Break(owner); foreach (var (e, live) in events) if (e.Contract is { } d) ObserveHistory(owner, e, new(d.MissionId, handleHash, _readingPeriod, false, false, null, false, false, null, null, 0, null, false, null, null, false, null, null, null, false), current, live && (!continuationOnly || e.Type != FleetEventType.ContractAccepted), historyRevision); throw;
        }
    }
    bool ObserveRuns(BridgeAccountContext owner, string? handleHash, IReadOnlyList<(FleetEvent Event, bool Live)> events, Func<bool> current, bool ownershipCovered, bool continuationOnly, long? historyRevision) {
        using ContractAchievementStore.Lease lease = store.Open(owner);
        ContractAchievementStore.State state = lease.Read(); var runs = state.Runs.ToDictionary(r => r.MissionId); bool changed = false, finished = false;
        if (_broken.Contains(owner)) foreach (var kv in runs.ToArray()) { string id = kv.Key; ContractAchievementStore.Run r = kv.Value; if (r.AcceptedAt.HasValue && r.Outcome is null && !r.Gap) { runs[id] = r with { Gap = true }; changed = true; } }
        foreach (var (e, live) in events) {
            // When current() turns false the pass aborts before saving, and Observe then marks the
            // owner broken.
            if (!current()) throw new OperationCanceledException();
            // Only events with a UTC timestamp (zero offset) are counted.
            if (e.Timestamp is not { } t || t.Offset != TimeSpan.Zero) continue;
            // A death or respawn touches every open, accepted run of this handle at or after
            // acceptance and later than its last death. Deaths only rise when the run isn't
            // already dead: death, respawn, death gives 1, then 1, then 2.
            if (e.Type is FleetEventType.LocalPlayerDeath or FleetEventType.LocalPlayerRespawn) { foreach (var kv in runs.ToArray()) { string id = kv.Key; ContractAchievementStore.Run r = kv.Value; if (r.AcceptedAt is null || t < r.AcceptedAt || r.Outcome is not null || r.HandleHash != handleHash || !live && r.ReadingPeriod != _readingPeriod || r.LastDeathAt is { } last && t <= last) continue; int deaths = r.Deaths + (r.Dead ? 0 : 1); runs[id] = r with { Deaths = deaths, Dead = e.Type == FleetEventType.LocalPlayerDeath, LastDeathAt = t }; changed = true; } continue; }
            if (e.Contract is not { } d) continue; bool had = runs.TryGetValue(d.MissionId, out ContractAchievementStore.Run? pre); var run = pre ?? new(d.MissionId, handleHash, _readingPeriod, false, false, null, false, false, null, null, 0, null, false, null, null, false, null, null, null, false);
            // Runs that belong to another handle hash are left alone.
            if (run.HandleHash != handleHash) continue;
            // In continuation mode, events for runs that were never accepted only feed history.
            if (continuationOnly && pre?.AcceptedAt is null) { ObserveHistory(owner, e, run, current, live && e.Type != FleetEventType.ContractAccepted, historyRevision); continue; }
            // A position checkpoint on an unresolved run marks it shared, which removes ownership.
            if (e.Type == FleetEventType.PlayerPositionCheckpoint && run.Outcome is null) { runs[d.MissionId] = run with { Shared = true, Owner = false }; changed = true; continue; }
            if (!live && (run.AcceptedAt is null || run.ReadingPeriod != _readingPeriod)) { ObserveHistory(owner, e, run, current, false, historyRevision); if (!had && e.Type is FleetEventType.ContractAccepted or FleetEventType.ContractStateChanged) { runs[d.MissionId] = run with { Historical = true }; changed = true; } continue; }
            // A later state change that disagrees with an unconfirmed outcome turns it into
            // "CONFLICT" and drops the pending observation.
            if (run.Outcome is not null) { if (e.Type != FleetEventType.ContractAccepted) ObserveHistory(owner, e, run, current, live, historyRevision); if (e.Type == FleetEventType.ContractStateChanged && d.State != run.Outcome && !run.Confirmed) { runs[d.MissionId] = run with { Outcome = "CONFLICT", Pending = null }; changed = true; } continue; }
            // Events stamped before acceptance are ignored.
            if (run.AcceptedAt is { } a && t < a) continue;
            // Owner is set only when ownership is covered, the run isn't shared, and the run was
            // created in this reading period.
            var next = e.Type switch { FleetEventType.PlayerPositionCheckpoint => run.AcceptedAt is null ? run with { Shared = true } : run, FleetEventType.ContractOffer => Objective(run with { Contract = d.Contract, DefinitionId = d.DefinitionId }, d, t), FleetEventType.ContractAccepted => run.AcceptedAt is null && !run.Historical ? run with { AcceptedAt = t, Owner = ownershipCovered && !run.Shared && run.ReadingPeriod == _readingPeriod, ReadingPeriod = _readingPeriod, Gap = false } : run, FleetEventType.ContractObjectiveChanged => run.AcceptedAt is { } ? Objective(run, d, t) : run, FleetEventType.ContractStateChanged => run.AcceptedAt is { } ? End(run, d, t) : run, _ => run };
            // An acceptance goes to history only when it newly set AcceptedAt.
            if (live && (e.Type != FleetEventType.ContractAccepted || run.AcceptedAt is null && next.AcceptedAt is not null)) ObserveHistory(owner, e, next, current, true, historyRevision);
            if (next != run) {
                // Record failures other than cancellation are logged and swallowed, so the updated
                // run is still saved.
                try { if (e.Type == FleetEventType.ContractAccepted && next.AcceptedAt is not null && run.AcceptedAt is null) records?.Capture(owner, next.MissionId, d.Text, null, current); if (next.Pending is { } pending) records?.Capture(owner, next.MissionId, null, new((string?)null, pending.AcceptedAt, pending.ArrivedAt, pending.CompletedAt, (next.Objectives ?? []).Length, pending.Owner, pending.Deaths), current); }
                catch (Exception x) when (x is not OperationCanceledException) { IdentityGateJournal.Changed("contract-records", "code=write exception=" + IdentityGateJournal.Type(x)); }
                runs[d.MissionId] = next; changed = true; finished |= next.Pending is not null;
            }
        }
        if (changed) lease.Save(new ContractAchievementStore.State(runs.Values.ToArray()), current);
        // The broken mark is cleared only if the pass is still current after saving.
        if (current()) _broken.Remove(owner);
        return finished;
    }
    /// <summary>
    /// Exceptions thrown by current() are remembered and allowed to propagate; any other history
    /// exception is logged and disables history for the rest of the pass.
    /// </summary>
    void ObserveHistory(BridgeAccountContext owner, FleetEvent evidence, ContractAchievementStore.Run run, Func<bool> current, bool live, long? revision) { if (_historyFailed) return; Exception? authorityError = null; try { history?.Observe(owner, evidence, run, () => { try { return current(); } catch (Exception x) { authorityError = x; throw; } }, live, revision); } catch (Exception e) when (e != authorityError) { _historyFailed = true; IdentityGateJournal.Changed("contract-history", "code=observe exception=" + IdentityGateJournal.Type(e)); } }
    /// <summary>
    /// Objectives merge by id. Text is kept only if it is at most 160 characters. A created
    /// objective with non-travel text closes travel detection for good. ArrivedAt is set once, to
    /// the earliest completion among travel objectives: one completed at 10:05 gives 10:05, or null
    /// while none are completed.
    /// </summary>
    ContractAchievementStore.Run Objective(ContractAchievementStore.Run run, ContractLogEvidence data, DateTimeOffset at) { if (data.ObjectiveId is null) return run; var goals = (run.Objectives ?? []).ToDictionary(o => o.Id); var old = goals.GetValueOrDefault(data.ObjectiveId) ?? new(data.ObjectiveId, at, false, false, null, null); bool travel = !run.TravelClosed && _rules(run.Contract)?.IsTravel(data.Text) == true; var next = old with { Created = old.Created || data.Created, Travel = old.Travel || travel, CompletedAt = data.State != "COMPLETED" ? old.CompletedAt : old.CompletedAt ?? at, Text = old.Text ?? (data.Text is { Length: <= 160 } ? data.Text.TrimEnd(' ', ':', '：') : null) }; bool closed = run.TravelClosed || data.Created && data.Text is not null && !travel; if (next == old && goals.ContainsKey(old.Id) && closed == run.TravelClosed) return run; goals[old.Id] = next; var completed = goals.Values.Where(o => o.Travel).Select(o => o.CompletedAt).Min(); return run with { Objectives = goals.Values.ToArray(), ArrivedAt = run.ArrivedAt ?? completed, TravelClosed = closed }; }
    /// <summary>
    /// Only COMPLETED builds a pending observation. It is proven when the run is from this period,
    /// has no gap, has a created objective, and each required stage matches a created, completed
    /// objective. An invalid contract name becomes "unknown", and the observation is attached only
    /// if it is valid.
    /// </summary>
    ContractAchievementStore.Run End(ContractAchievementStore.Run run, ContractLogEvidence data, DateTimeOffset at) { if (data.State is null) return run; var stopped = run with { Outcome = data.State, EndedAt = at }; if (data.State != "COMPLETED") return stopped; var goals = run.Objectives ?? []; var required = _rules(run.Contract)?.RequiredStages ?? []; bool proven = run.ReadingPeriod == _readingPeriod && !run.Gap && goals.Any(o => o.Created) && required.All(stage => goals.Any(o => o.Created && o.Completed && (ContractAchievementPolicy.Matches(stage, o.Text)))); var pending = new ContractObservation(1, run.HandleHash, run.MissionId, ContractObservation.IsValidContract(run.Contract) ? run.Contract : "unknown", run.DefinitionId, "completed", run.Owner, proven, run.Deaths, run.AcceptedAt!.Value, run.ArrivedAt, at); return pending.IsValid ? stopped with { Pending = pending } : stopped; }
}
