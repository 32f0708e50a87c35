/*
 * Turns a stream of member changes into overlay lines, and switches from one line per person to
 * shared summaries once many people change at once. Add is the only entry point. It first records
 * the person in a recency map, then either merges into that person's line, appends to a
 * same-server summary, or counts into an others summary. Each returned line has a stable Key for
 * replacing an earlier line, and Update is true when it extends a line built earlier in the same
 * window. Reset clears all four pieces of state.
 */
namespace GarreRa.Core.Overlay;

public readonly record struct OverlayMemberChangeLine(
    string Key,
    string Title,
    string Detail,
    bool Update);

/// <summary>
/// Shared /overlay-preview-only member-change merge/flood model.
/// </summary>
public sealed class OverlayMemberChangeFlood
{
    /// <summary>
    /// Measured from a person's first change, not the latest, because merging never refreshes At; a
    /// burst longer than 20 s starts a fresh line.
    /// </summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan SummaryWindow = TimeSpan.FromSeconds(30);
    public const int ManyPeople = 8;
    public const string SameServerKey = "member-flood:same-server";
    public const string OthersKey = "member-flood:others";

    private readonly Dictionary<string, (DateTimeOffset At, List<string> Lines)> _people =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _recent =
        new(StringComparer.OrdinalIgnoreCase);
    private (DateTimeOffset At, List<string> Names)? _same;
    private (DateTimeOffset At, Dictionary<OverlayMemberChangeKind, int> Counts)? _others;

    public static string KindTitle(OverlayMemberChangeKind kind, bool zh) => kind switch
    {
        OverlayMemberChangeKind.Server => zh ? "换服" : "Changed server",
        OverlayMemberChangeKind.Ship => zh ? "换船" : "Changed ship",
        _ => zh ? "位置变化" : "Moved",
    };

    public static string PersonKey(string personKey)
        => $"member-flood:{personKey}";

    public OverlayMemberChangeLine Add(
        DateTimeOffset now,
        string personKey,
        string name,
        bool pinned,
        bool sameServer,
        OverlayMemberChangeKind kind,
        string part,
        string detail,
        bool zh)
    {
        // The current person is counted before the threshold test, so with 8 others seen in the
        // last 30 s this call makes 9 and leaves the per-person path unless pinned.
        _recent[personKey] = now;
        var drained = _recent
            .Where(pair => now - pair.Value > SummaryWindow)
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var key in drained)
            _recent.Remove(key);

        if (_recent.Count <= ManyPeople || pinned)
        {
            if (_people.TryGetValue(personKey, out var existing)
                && now - existing.At <= MergeWindow)
            {
                existing.Lines.Add(part);
                var title = zh
                    ? $"{name} 的变化（{existing.Lines.Count} 条）"
                    : $"{name}: {existing.Lines.Count} changes";
                return new(
                    PersonKey(personKey),
                    title,
                    string.Join(" · ", existing.Lines.TakeLast(3)),
                    true);
            }

            _people[personKey] = (now, [part]);
            return new(PersonKey(personKey), KindTitle(kind, zh), detail, false);
        }

        if (sameServer)
        {
            // A summary window also runs from its first entry; after 30 s the list restarts empty
            // and the line is reported as new.
            var sameActive = _same is { } flood && now - flood.At <= SummaryWindow;
            if (!sameActive)
                _same = (now, []);
            _same.Value.Names.Add($"{name} {part}");
            var names = string.Join(" · ", _same.Value.Names.TakeLast(2));
            // With 5 names the detail shows the last two, then English adds "and 3 more" while
            // Chinese shows the total of 5.
            var rest = _same.Value.Names.Count <= 2
                ? ""
                : zh ? $" 等 {_same.Value.Names.Count} 条" : $" and {_same.Value.Names.Count - 2} more";
            return new(
                SameServerKey,
                zh ? "同服成员" : "Your server",
                names + rest,
                sameActive);
        }

        var othersActive = _others is { } others && now - others.At <= SummaryWindow;
        if (!othersActive)
            _others = (now, []);
        _others.Value.Counts[kind] = _others.Value.Counts.GetValueOrDefault(kind) + 1;
        // Kinds appear in a fixed Place, Ship, Server order and those with no count are skipped,
        // for example "Also 2 moved · 1 changed server".
        var summary = string.Join(
            " · ",
            new[] { OverlayMemberChangeKind.Place, OverlayMemberChangeKind.Ship, OverlayMemberChangeKind.Server }
                .Where(_others.Value.Counts.ContainsKey)
                .Select(k => zh ? $"{_others.Value.Counts[k]} 人{KindTitle(k, zh)}" :
                    $"{_others.Value.Counts[k]} {KindTitle(k, zh).ToLowerInvariant()}"));
        return new(
            OthersKey,
            zh ? "其他成员" : "Other members",
            (zh ? "另有 " : "Also ") + summary,
            othersActive);
    }

    public void Reset()
    {
        _people.Clear();
        _recent.Clear();
        _same = null;
        _others = null;
    }
}
