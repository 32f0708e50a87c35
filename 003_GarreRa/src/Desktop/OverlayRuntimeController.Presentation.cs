using GarreRa.Core.Presence;

namespace GarreRa.Desktop;

/// <summary>Overview snapshot: presence counts, the viewer's place and shard, and the per-shard and per-place crowds.</summary>
public sealed record OverlayOverviewFacts(
    int Online, int Total, int InGame, int AppOnline, int Away, int Offline,
    string OwnPlace, OverlayOverviewShard OwnShard,
    IReadOnlyList<OverlayOverviewShard> Shards,
    IReadOnlyList<OverlayOverviewPlace> Places,
    bool ViewerInGame);

public sealed record OverlayOverviewPlace(string Name, int Count, bool IsOwn);

/// <summary>Display labels and grouping for public shard values.</summary>
internal static class OverlayShardPresentation
{
    // A parsed shard becomes "<resolved localized region> #<tail>".
    internal static string? Label(string shard, bool zh)
    {
        if (!PublicShardId.TryParse(shard, out var parsed)) return null;
        return (GameServerRegionPresentation.ResolveRegion(parsed.Id, zh)
                ?? parsed.Region.ToUpperInvariant())
            + " #"
            + parsed.Tail;
    }

    // Group rows by public shard id; rows whose shard does not parse are grouped by region code.
    // Entries whose labels collide get a suffix from the end of their instance.
    internal static IReadOnlyList<OverlayOverviewShard> Group(
        IEnumerable<(string Shard, string Locale)> rows, string? ownShard, bool zh)
    {
        var byId = new Dictionary<string, (string Region, int Count, string? Instance)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (shard, locale) in rows)
        {
            string key;
            string region;
            string? instance = null;
            if (PublicShardId.TryParse(shard, out var identity))
            {
                key = identity.Id;
                // Label cannot be null here because the same id has just parsed.
                region = Label(identity.Id, zh)!;
                instance = identity.Instance;
            }
            else
            {
                // Fall back to the preferred region code for shards that do not parse.
                var code = GameServerRegionPresentation.ResolvePreferredCode(shard, locale);
                // Rows with neither a parsable shard nor a resolvable region code are dropped and
                // counted nowhere.
                if (code is null) continue;
                // The "region:" prefix keeps fallback keys apart from parsed shard ids and lets
                // RegionCode recover the code.
                key = "region:" + code;
                region = GameServerRegionPresentation.ResolveRegion(code, zh) ?? code;
            }
            // Only the first row seen for an id sets its label and instance; later rows just add
            // to the count.
            byId[key] = byId.TryGetValue(key, out var e)
                ? (e.Region, e.Count + 1, e.Instance) : (region, 1, instance);
        }
        // A distinguisher is applied to every entry of a colliding label.
        var byLabel = byId.GroupBy(pair => pair.Value.Region, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).SelectMany(group => group.Select(pair => pair.Key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var own = PublicShardId.TryParse(ownShard, out var ownParsed) ? ownParsed.Id : null;
        // Null when the own shard does not parse or has no code, so no region is preferred in the
        // ordering.
        var ownRegion = own is null ? null : GameServerRegionPresentation.ResolveCode(ownParsed.Id);
        return byId.Select(pair => new OverlayOverviewShard(pair.Key,
                byLabel.Contains(pair.Key) && pair.Value.Instance is { Length: > 0 } instance
                    ? pair.Value.Region + " (" + instance[Math.Max(0, instance.Length - 4)..] + ")"
                    : pair.Value.Region,
                pair.Value.Count, own is not null && pair.Key.Equals(own, StringComparison.OrdinalIgnoreCase)))
            // Own shard first, then parsed shards before region fallbacks, the own region first,
            // then by region code, descending headcount and label.
            .OrderByDescending(shard => shard.IsOwn)
            .ThenBy(shard => shard.Id.StartsWith("region:", StringComparison.Ordinal))
            .ThenBy(shard => ownRegion is not null && RegionCode(shard.Id) == ownRegion ? 0 : 1)
            .ThenBy(shard => RegionCode(shard.Id), StringComparer.Ordinal)
            .ThenByDescending(shard => shard.Count)
            .ThenBy(shard => shard.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static string RegionCode(string id)
    {
        // Seven characters is the length of "region:", leaving the bare code.
        if (id.StartsWith("region:", StringComparison.Ordinal)) return id[7..];
        // Unknown ids sort under an empty code, ahead of every named region.
        return GameServerRegionPresentation.ResolveCode(id) ?? "";
    }
}
