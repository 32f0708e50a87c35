/*
 * Tracks a snapshot of each roster member across overlay refreshes and decides when a member's
 * change should be cued, either by highlighting a visible row or by queueing a page jump toward a
 * hidden one. Each refresh calls Observe with the current members. It merges fresh data with the
 * previous snapshots, starts cues for visible changes, queues pending entries for hidden members
 * that became relevant, and expires old entries. TryHold, TryTakeJump, PendingPages,
 * ShowPendingIfVisible and CueStartedAt then read or consume that shared state to steer paging.
 * The first Observe after construction or Reset only records a baseline and starts no cues.
 */
using GarreRa.Core.Presence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

public sealed record OverlayMemberPagingFrame(
    int PageIndex, int PageCount, IReadOnlyList<int> PendingPages, int FlipSequence
)
{
    /// <summary>
    /// A one-page board: page 0 of 1, no pending pages, flip sequence 0, and
    /// AuthorizationGeneration left at its default of 0.
    /// </summary>
    public static OverlayMemberPagingFrame Single { get; } = new(
        0, 1, Array.Empty<int>(), 0);

    public long AuthorizationGeneration { get; init; }
}

internal sealed class OverlayMemberPagingTracker
{
    /// <summary>
    /// How long a cue stays active; TryHold also uses it to compute when a cue ends.
    /// </summary>
    internal static readonly TimeSpan CueDuration = TimeSpan.FromMilliseconds(2800);
    /// <summary>
    /// Added to the hold wait so rotation resumes only after the cue has fully run.
    /// </summary>
    private static readonly TimeSpan HoldGrace = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Observe drops pending entries older than this.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Not readonly because Observe replaces it with each refresh's map; all three maps compare
    /// keys case-insensitively.
    /// </summary>
    private Dictionary<string, Snapshot> _last = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _cueStarted = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays false until the first Observe, so the initial load never counts as a change.
    /// </summary>
    private bool _baselined;

    /// <summary>
    /// Uses the resolved identity and falls back to Name when Resolve returns null.
    /// </summary>
    internal static string KeyOf(PlayerRow player) =>
        OverlayRosterPreferenceIdentity.Resolve(player) ?? player.Name;

    internal void Reset()
    {
        _last.Clear();
        _cueStarted.Clear();
        _pending.Clear();
        _baselined = false;
    }

    internal void Observe(
        IReadOnlyList<(PlayerRow Player, bool SameServer, bool SameLocation, bool Online)> members,
        IReadOnlySet<string> visibleKeys, bool localShardKnown, DateTimeOffset now,
        bool localLocationKnown = true)
    {
        var next = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
        {
            var key = KeyOf(member.Player);
            var current = Snapshot.From(member, localShardKnown, localLocationKnown);
            if (_last.TryGetValue(key, out var previousSnapshot))
            {
                // SameServer from this refresh is not trusted without both shards, so the previous
                // value carries forward.
                if (!localShardKnown || current.Shard == null)
                {
                    current = current with { SameServer = previousSnapshot.SameServer };
                }

                if (current.Location == null)
                {
                    current = current with { SameLocation = previousSnapshot.SameLocation };
                }

                // Missing fields keep their last known values, so a gap in the data neither counts
                // as a change nor loses the value for later comparisons.
                current = current with
                {
                    Location = current.Location ?? previousSnapshot.Location,
                    Ship = current.Ship ?? previousSnapshot.Ship,
                    Shard = current.Shard ?? previousSnapshot.Shard,
                };
            }

            next[key] = current;
            // A member seen for the first time has a null previous snapshot and fails this
            // pattern, so new members never cue.
            if (_baselined &&
                previousSnapshot is { Unknown: false } &&
                current.Unknown == false &&
                current.Presence != PlayerPresenceKind.Missing &&
                previousSnapshot.Presence != PlayerPresenceKind.Missing &&
                current.DiffersFrom(previousSnapshot))
            {
                // A visible change cues at once, while a hidden one is queued only if it became
                // relevant; other hidden changes are dropped.
                if (visibleKeys.Contains(key))
                {
                    _cueStarted[key] = now;
                }
                else if (current.BecameRelevantSince(previousSnapshot))
                {
                    _pending[key] = now;
                }
            }
        }
        // Members absent from this call leave _last, so if they reappear they count as new.
        _last = next;
        _baselined = true;

        // Keys are copied to an array before removal because a dictionary cannot be changed while
        // it is being enumerated.
        foreach (var key in _pending
                     .Where(pair => !next.ContainsKey(pair.Key) || now - pair.Value > PendingLifetime)
                     .Select(pair => pair.Key).ToArray())
        {
            _pending.Remove(key);
        }
        foreach (var key in _cueStarted
                     .Where(pair => now - pair.Value > CueDuration)
                     .Select(pair => pair.Key).ToArray())
        {
            _cueStarted.Remove(key);
        }
    }

    /// <summary>
    /// Bounds the current rotation window so a just-seen change remains
    /// perceptible on a fresh page, without stopping a fully visible board.
    /// </summary>
    internal bool TryHold(IEnumerable<string> visibleRotatingKeys, DateTimeOffset now, out TimeSpan wait)
    {
        // Finds the latest cue end among the visible keys; keys without a cue yield MinValue, and
        // DefaultIfEmpty lets Max work on empty input. Example: a cue started 1000 ms ago ends
        // 1800 ms from now, so wait is 1800 + 400 = 2200 ms and the method returns true.
        var latestStart = visibleRotatingKeys
            .Select(key => _cueStarted.TryGetValue(key, out var started)
                ? started + CueDuration
                : DateTimeOffset.MinValue)
            .DefaultIfEmpty(DateTimeOffset.MinValue)
            .Max();

        wait = latestStart > now ? latestStart - now + HoldGrace : TimeSpan.Zero;
        return latestStart > now;
    }

    internal bool TryTakeJump(
        IReadOnlyDictionary<string, int> pageByKey, int currentPage, DateTimeOffset now, out int page)
    {
        // Scans the oldest pending first; entries that are on the current page or have no page
        // stay queued.
        foreach (var (key, _) in _pending.OrderBy(pair => pair.Value))
        {
            if (pageByKey.TryGetValue(key, out var found) && found != currentPage)
            {
                _pending.Remove(key);
                // The jump turns the pending entry into a running cue, so the row highlights when
                // its page appears.
                _cueStarted[key] = now;
                page = found;
                return true;
            }
        }
        page = currentPage;
        return false;
    }

    /// <summary>
    /// Keys without a page map to -1 and are filtered out, together with the current page; the
    /// result is distinct and ascending.
    /// </summary>
    internal IReadOnlyList<int> PendingPages(
        IReadOnlyDictionary<string, int> pageByKey, int currentPage) =>
        _pending.Keys.Select(key => pageByKey.TryGetValue(key, out var page) ? page : -1)
            .Where(page => page >= 0 && page != currentPage).Distinct().Order().ToArray();

    /// <summary>
    /// A board without hidden rows has no rotation boundary to jump at. Keep a
    /// short relevance sweep running instead of parking the evidence forever.
    /// </summary>
    internal void ShowPendingIfVisible(IReadOnlySet<string> visibleKeys, DateTimeOffset now)
    {
        // On a board where these rows are already shown, pending entries become cues at once
        // instead of waiting for a jump.
        foreach (var key in _pending.Keys.Where(visibleKeys.Contains).ToArray())
        {
            _pending.Remove(key);
            _cueStarted[key] = now;
        }
    }

    /// <summary>
    /// Stale entries that Observe has not yet pruned also return null.
    /// </summary>
    internal DateTimeOffset? CueStartedAt(string key, DateTimeOffset now) =>
        _cueStarted.TryGetValue(key, out var started) && now - started < CueDuration
            ? started
            : null;

    private sealed record Snapshot(
        PlayerPresenceKind Presence, bool Unknown, string? Location, string? Ship,
        string? Shard, bool SameServer, bool SameLocation,
        bool ServerEvidenceKnown, bool LocationEvidenceKnown)
    {
        /// <summary>
        /// Location prefers SharedLocation over RawLocation, and Ship prefers RawShip over Ship;
        /// evidence flags require both the local side and a recognized member value.
        /// </summary>
        internal static Snapshot From(
            (PlayerRow Player, bool SameServer, bool SameLocation, bool Online) member,
            bool localShardKnown, bool localLocationKnown) =>
            new(PlayerPresencePresentation.Resolve(
                    member.Player.SharedLiveStatusValue, member.Player.SharedOnlineStatusValue),
                member.Player.RealtimeStateUnknown,
                Known(member.Player.SharedLocation) ?? Known(member.Player.RawLocation),
                Known(member.Player.RawShip) ?? Known(member.Player.Ship),
                Known(member.Player.ServerShard),
                member.SameServer, member.SameLocation,
                localShardKnown && Known(member.Player.ServerShard) is not null,
                localLocationKnown &&
                    (Known(member.Player.SharedLocation) ?? Known(member.Player.RawLocation)) is not null);

        /// <summary>
        /// A text field counts only when both sides have a value, and a SameServer or SameLocation
        /// flip counts only when the evidence is known on both sides.
        /// </summary>
        internal bool DiffersFrom(Snapshot previous) =>
            Presence != previous.Presence ||
            Changed(Location, previous.Location) ||
            Changed(Ship, previous.Ship) ||
            Changed(Shard, previous.Shard) ||
            (ServerEvidenceKnown && previous.ServerEvidenceKnown && SameServer != previous.SameServer) ||
            (LocationEvidenceKnown && previous.LocationEvidenceKnown && SameLocation != previous.SameLocation);

        /// <summary>
        /// Relevant means newly on the same server, newly at the same location, or newly InStation.
        /// </summary>
        internal bool BecameRelevantSince(Snapshot previous) =>
            (ServerEvidenceKnown && previous.ServerEvidenceKnown && SameServer && !previous.SameServer) ||
            (LocationEvidenceKnown && previous.LocationEvidenceKnown && SameLocation && !previous.SameLocation) ||
            (Presence == PlayerPresenceKind.InStation && previous.Presence != PlayerPresenceKind.InStation);

        /// <summary>
        /// A null on either side is never a change, and case is ignored, so "Area" against "area"
        /// is unchanged.
        /// </summary>
        private static bool Changed(string? next, string? previous) =>
            next != null && previous != null &&
            !next.Equals(previous, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the trimmed value, or null when it is not recognized or is literally "Unknown"
        /// in any case.
        /// </summary>
        private static string? Known(string? value) =>
            PlayerSessionStatePresentation.HasRecognizedValue(value) &&
            !string.Equals(value!.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase)
                ? value.Trim()
                : null;
    }
}
