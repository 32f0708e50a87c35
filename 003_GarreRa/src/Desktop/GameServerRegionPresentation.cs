using System.Text.RegularExpressions;

namespace GarreRa.Desktop;

/// <summary>
/// A public shard value as the game reports it, <c>pub_&lt;region&gt;_&lt;instance&gt;_&lt;tail&gt;</c>
/// (for example <c>pub_euw1b_9586424_090</c>): Id is the whole value in lower case.
/// </summary>
internal readonly record struct PublicShardId(string Id, string Region, string Instance, string Tail)
{
    private static readonly Regex Shape = new("^pub_([a-z]+[0-9]*[a-z]?)_([0-9]+)_([0-9]+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal static bool TryParse(string? value, out PublicShardId shard)
    {
        var match = value is null ? null : Shape.Match(value.Trim());
        shard = match is { Success: true }
            ? new(match.Value.ToLowerInvariant(), match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value, match.Groups[3].Value)
            : default;
        return match is { Success: true };
    }
}

/// <summary>The server region of a shard: its code (us, eu, apac) and its name in the display language.</summary>
internal static class GameServerRegionPresentation
{
    private static readonly (string Prefix, string Code, string En, string Zh)[] Regions =
    [
        ("us", "us", "US", "美服"),
        ("eu", "eu", "EU", "欧服"),
        ("ap", "apac", "APAC", "亚太服"),
    ];

    /// <summary>The region code of a shard id, a shard region or a region code; null when none matches.</summary>
    internal static string? ResolveCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = PublicShardId.TryParse(value, out var shard) ? shard.Region : value.Trim().ToLowerInvariant();
        return Regions.FirstOrDefault(r => text.StartsWith(r.Prefix, StringComparison.Ordinal)).Code;
    }

    /// <summary>
    /// The region code of a shard value that does not parse as a public shard id, such as a bare
    /// region; the locale does not choose a region.
    /// </summary>
    internal static string? ResolvePreferredCode(string? shard, string? locale) => ResolveCode(shard);

    /// <summary>The region's name in Chinese or English; null when the value names no known region.</summary>
    internal static string? ResolveRegion(string? value, bool zh)
    {
        var code = ResolveCode(value);
        if (code is null) return null;
        var region = Regions.First(r => r.Code == code);
        return zh ? region.Zh : region.En;
    }
}
