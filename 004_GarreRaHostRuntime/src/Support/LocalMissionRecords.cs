/*
 * Turns observed fleet contract events into evidence kept in memory per account and mission, and
 * writes each mission's completed record to an on-disk store whose directory is a hash of the
 * account identity. Observe feeds events into MissionEvidence under a lock, collects the records
 * that can be built, and queues a merge. Each queued write waits for the one before it, and
 * MergeAsync and ReadAsync also hold a one-slot semaphore, so store access never overlaps.
 * Summarize groups records into best times per mission type without touching state, and
 * DisposeAsync stops observation and waits for queued writes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.Core.Events;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Support;

public sealed class LocalMissionRecords : IAsyncDisposable
{
    private readonly string _root;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by account and normalized mission id, so the same mission seen under two accounts is
    /// kept apart.
    /// </summary>
    private readonly Dictionary<(BridgeAccountContext Owner, string MissionId), MissionEvidence> _live = new();
    /// <summary>
    /// Tail of the chain of queued writes; it starts completed so the first write runs at once.
    /// </summary>
    private Task _writer = Task.CompletedTask;
    private bool _stopping;
    /// <summary>
    /// Counts queued writes that failed with anything other than cancellation; these failures are
    /// not rethrown.
    /// </summary>
    internal int WriteFailures { get; private set; }
    public LocalMissionRecords(string dataRoot) => _root = Path.GetFullPath(dataRoot);

    public string? DirectoryFor(BridgeAccountContext? owner)
    {
        if (owner is null)
            return null;
        // Incomplete identities, and any part longer than 2048 characters or holding a control
        // character, throw instead of yielding a path.
        if (!owner.IsComplete || new[] { owner.Environment, owner.Authority, owner.Subject }
            .Any(s => s.Length > 2048 || s.Any(char.IsControl)))
            throw new InvalidDataException();
        // Hashing a JSON array instead of joined strings keeps field boundaries distinct, so
        // ("ab","c") and ("a","bc") get different directories.
        var key = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            owner.Environment, owner.Authority, owner.Subject
        })));
        return Path.Combine(_root, "local-mission-records-v1", key);
    }

    internal async Task<MissionRecordsSnapshot> ReadAsync(BridgeAccountContext? owner, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var store = new LocalMissionRecordsStore(DirectoryFor(owner));
            return store.Read();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<MissionRecordsMergeResult> MergeAsync(
        BridgeAccountContext? owner, IEnumerable<LocalMissionRecord> records,
        Func<bool> current, CancellationToken token = default)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Cancellation and staleness are checked again after the wait, since either can change
            // while queued behind other writes.
            token.ThrowIfCancellationRequested();
            if (!current())
                throw new OperationCanceledException();
            using var store = new LocalMissionRecordsStore(DirectoryFor(owner));
            // The store gets a combined check, so it can stop mid-merge if the token fires or the
            // caller stops being current.
            return store.Merge(
                records,
                () => !token.IsCancellationRequested && current());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records with neither definition id nor contract code are dropped; the rest group by
    /// definition id, or by "code:" plus the code when no definition id exists.
    /// </summary>
    public static IReadOnlyList<LocalMissionGroup> Summarize(IEnumerable<LocalMissionRecord> records) =>
        records.Where(r => r.DefinitionId is not null || r.ContractCode is not null)
            .GroupBy(r => r.DefinitionId ?? "code:" + r.ContractCode, StringComparer.Ordinal)
            .Select(g =>
            {
                // Fastest duration in seconds for one category, using only records whose
                // completion is strictly after acceptance; null if none qualify. Example: accepted
                // 10:00:00, completed 10:05:30 gives 330.
                double? Min(Func<LocalMissionRecord, bool> category) => g
                    .Where(r => r.AcceptedAt is { } at && r.CompletedAt > at && category(r))
                    .Select(r => (double?)(r.CompletedAt - r.AcceptedAt!.Value).TotalSeconds)
                    .Min();
                var solo = Min(r => r.Joined == false && r.Team == false);
                var team = Min(r => r.Joined == false && r.Team == true);
                // The best time is the smaller of solo and team with nulls ignored; the code shown
                // is the ordinal-smallest in the group.
                return new LocalMissionGroup(
                    g.Key,
                    g.Select(r => r.DefinitionId).FirstOrDefault(d => d is not null),
                    g.Select(r => r.ContractCode).OfType<string>().Order(StringComparer.Ordinal).FirstOrDefault(),
                    g.Count(),
                    new[] { solo, team }.Min(),
                    g.Max(r => r.CompletedAt),
                    solo,
                    team,
                    Min(r => r.Joined == true && r.JoinedFromStart == true),
                    Min(r => r.Joined == true && r.JoinedFromStart == false));
            })
            .OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();

    internal void Observe(
        BridgeAccountContext? owner,
        IEnumerable<(FleetEvent Event, bool Source)> events,
        Func<bool> current,
        string? selfPlayerId = null)
    {
        // Evidence updates, trimming and swapping the write chain all happen under _sync as one
        // step per call.
        lock (_sync)
        {
            if (_stopping || !current())
                return;
            // Keyed by mission id, so a mission hit several times in one batch keeps only its last
            // record.
            var rows = new Dictionary<string, LocalMissionRecord>();
            foreach (var pair in events)
            {
                var e = pair.Event;
                // Only source-flagged events with a non-empty GUID mission id count; formatting
                // with "D" gives every spelling of one GUID the same key.
                if (!pair.Source || e.Contract is not { MissionId: { } mission } ||
                    !Guid.TryParse(mission, out var id) || id == Guid.Empty)
                    continue;
                var missionKey = (owner, id.ToString("D"));
                if (!_live.TryGetValue(missionKey, out var value))
                    _live[missionKey] = value = new();
                // After each event, markers are dropped once an invite is known and untagged
                // participants get the current player id, before a record is tried.
                value.Observe(e);
                value.ForgetMarkers();
                value.Identify(selfPlayerId);
                if (value.Record("live") is { } record)
                    rows[record.MissionId] = record;
            }
            // Caps live evidence at 20000 entries so a long session cannot grow without limit;
            // compacting after each removal keeps a new mission from reusing the freed first slot.
            while (_live.Count > 20000)
            {
                _live.Remove(_live.Keys.First());
                LocalContractHistory.Compact(_live);
            }
            if (rows.Count == 0)
                return;
            // Each write awaits the previous one, so writes run in queue order; each catches its
            // own errors, so one failure does not stop the next.
            var before = _writer;
            _writer = Task.Run(async () =>
            {
                await before.ConfigureAwait(false);
                // No token is passed here, so the caller's current check is the only way to cancel
                // a queued write.
                try { await MergeAsync(owner, rows.Values, current).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception) { WriteFailures++; }
            });
        }
    }
    public Task FlushAsync()
    {
        // Returns the tail as of this moment; writes queued after the call are not awaited.
        lock (_sync)
            return _writer;
    }
    public async ValueTask DisposeAsync()
    {
        Task before;
        lock (_sync)
        {
            // Setting _stopping and taking the tail under one lock means no Observe can queue a
            // write after the tail is captured.
            _stopping = true;
            before = _writer;
            _live.Clear();
        }
        await before.ConfigureAwait(false);
    }
}

internal sealed class MissionEvidence
{
    private readonly HashSet<DateTimeOffset> _markers = new();
    private readonly HashSet<DateTimeOffset> _shared = new();
    /// <summary>
    /// Participant sightings; Self stays null until Identify supplies the local player id.
    /// </summary>
    private readonly HashSet<(DateTimeOffset At, string PlayerId, string? Self)> _players = new();
    private readonly HashSet<(DateTimeOffset At, string State, bool Created)> _objectives = new();
    private string? _mission;
    private string? _definition;
    private string? _code;
    private DateTimeOffset? _accepted;
    private DateTimeOffset? _completed;
    private void AddObjective((DateTimeOffset At, string State, bool Created) objective) =>
        _objectives.Add(objective);
    internal void ForgetMarkers()
    {
        // Markers only matter until an invite time is known, since an invite time wins.
        if (_accepted is not null)
            _markers.Clear();
    }
    internal void Identify(string? selfPlayerId)
    {
        if (String.IsNullOrEmpty(selfPlayerId))
            return;
        // Works on a copy because the set changes inside the loop; only untagged sightings are
        // rewritten, so an earlier tag is never replaced.
        foreach (var participant in _players.Where(p => p.Self is null).ToArray())
        {
            _players.Remove(participant);
            _players.Add((participant.At, participant.PlayerId, selfPlayerId));
        }
    }

    /// <summary>
    /// Keeps an existing mission id, takes the ordinal-smallest strings and earliest times, and
    /// unions the sets.
    /// </summary>
    internal void Merge(MissionEvidence other)
    {
        _mission ??= other._mission;
        _definition = Min(_definition, other._definition);
        _code = Min(_code, other._code);
        if (other._accepted is { } accepted && (_accepted is null || accepted < _accepted.Value))
            _accepted = accepted;
        _markers.UnionWith(other._markers);
        if (other._completed is { } completed && (_completed is null || completed < _completed.Value))
            _completed = completed;
        _shared.UnionWith(other._shared);
        _players.UnionWith(other._players);
        foreach (var objective in other._objectives)
            AddObjective(objective);
    }
    internal void Observe(FleetEvent e)
    {
        if (e.Contract is not { MissionId: { } mission } || e.Timestamp is not { } at ||
            !Guid.TryParse(mission, out var id) || id == Guid.Empty)
            return;
        _mission = id.ToString("D");
        if (e.Type == FleetEventType.GroupContractShared)
            _shared.Add(at);
        if (e.Type == FleetEventType.GroupContractParticipant &&
            e.Contract.PlayerId is { Length: > 0 } participant)
            _players.Add((at, participant, null));
        // Counts only non-"phase_" objectives (any case) that were upserted, by flag or by the tag
        // in the source line, and that carry a state.
        if (e.Type == FleetEventType.GroupContractObjectiveProgress &&
            e.Contract.ObjectiveId is { } objectiveId &&
            !objectiveId.StartsWith("phase_", StringComparison.OrdinalIgnoreCase) &&
            (e.Contract.ObjectiveUpserted ||
             e.SourceLine?.Contains("<ObjectiveUpserted>", StringComparison.Ordinal) == true) &&
            e.Contract.State is { } objectiveState)
            AddObjective((at, objectiveState, e.Contract.Created));
        // The earliest invite wins as the accept time, just as the earliest COMPLETED outcome wins
        // below.
        if (e.Type == FleetEventType.GroupContractInvite &&
            (_accepted is null || at < _accepted.Value))
            _accepted = at;
        if (e.Type == FleetEventType.GroupContractObjectiveDefinition)
        {
            _markers.Add(at);
            // Blank values are skipped; otherwise the ordinal-smallest is kept, so event order
            // does not change the result.
            _definition = MinPresent(_definition, e.Contract.DefinitionId);
            _code = MinPresent(_code, e.Contract.Contract);
        }
        if (e.Type == FleetEventType.GroupContractOutcome && e.Contract.State == "COMPLETED" &&
            (_completed is null || at < _completed.Value))
            _completed = at;
    }
    internal LocalMissionRecord? Record(string source)
    {
        if (_mission is null || _completed is not { } end)
            return null;
        // The earliest share at or before completion, if any, opens the window.
        var sharedAt = _shared.Where(at => at <= end).Select(at => (DateTimeOffset?)at).Min();
        var usesShared = sharedAt is not null;
        // Without an invite, acceptance falls back to the earliest objective-definition marker
        // before completion and not before the share.
        var accepted = _accepted ?? _markers.Where(at => at <= end && (sharedAt is null || at >= sharedAt.Value))
            .Select(at => (DateTimeOffset?)at).Min();
        var from = usesShared ? sharedAt : accepted;
        // Counts distinct other players in the window, from tagged sightings only. Example: share
        // 10:00, end 10:20, B seen at 10:05 and 10:06, C at 10:25 gives 1.
        var players = from is null ? 0 : _players
            .Where(p => p.Self is not null && p.PlayerId != p.Self && p.At >= from && p.At <= end)
            .Select(p => p.PlayerId)
            .Distinct(StringComparer.Ordinal)
            .Count();
        // With no share, or no objective in the window, this is the default tuple, whose null
        // State matches nothing.
        var objective = _objectives.Where(o => sharedAt is { } at && o.At >= at && o.At <= end)
            .OrderBy(o => o.At).FirstOrDefault();
        // Null without a share; otherwise true when the first objective after the share was
        // created INPROGRESS and no objective completes within 10 seconds of acceptance. Example:
        // accepted 12:00:00, completed at 12:00:07 gives false.
        bool? disorganized = usesShared is false ? null :
            accepted is { } at && objective.State == "INPROGRESS" && objective.Created &&
            !_objectives.Any(o => o.State == "COMPLETED" && o.At >= at && o.At <= at.AddSeconds(10) && o.At <= end);
        // The two flags after the source say whether a share was seen and whether, with no share,
        // other players were present.
        return new(_mission, _definition, _code, accepted, end, source,
            usesShared, !usesShared && players > 0, disorganized,
            players);
    }
    /// <summary>
    /// Null-tolerant ordinal minimum: Min(null, "b") is "b" and Min("b", "a") is "a"; unlike
    /// MinPresent it keeps whitespace values.
    /// </summary>
    internal static string? Min(string? a, string? b) => a is null || b is null ?
        a ?? b : String.CompareOrdinal(a, b) < 0 ? a : b;
    internal static string? MinPresent(string? current, string? candidate) =>
        String.IsNullOrWhiteSpace(candidate) ? current :
        current is not null && String.CompareOrdinal(candidate, current) >= 0 ? current : candidate;
}
