using GarreRa.Core.Achievements;
using GarreRa.Core.Parsing;

namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// Follows the running game's log lines and keeps what they said about the current session.
/// A location comes from the lines the game writes when it reads the player's location inventory
/// (RequestLocationInventory) or location (PLAYER_LOCATION): their first location code with a
/// known root names the place. The server and the ship stay "unknown": no line read here names
/// them. The caller serializes the calls.
/// </summary>
internal sealed partial class GameLogSessionTracker
{
    private static readonly string[] LocationEvidence = ["RequestLocationInventory", "PLAYER_LOCATION"];

    /// <summary>
    /// Display names of the places whose roots the journey achievements know, keyed by their
    /// journey token. Stations have no names here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string English, string Chinese)> PlaceNames =
        new Dictionary<string, (string English, string Chinese)>(StringComparer.Ordinal)
        {
            ["lorville"] = ("Lorville", "罗威尔"),
            ["area18"] = ("Area18", "十八区"),
            ["orison"] = ("Orison", "奥里森"),
            ["new-babbage"] = ("New Babbage", "新巴贝奇"),
            ["levski"] = ("Levski", "列夫斯基"),
            ["grimhex"] = ("Grim HEX", "六角湾"),
        };

    private (string Token, DateTimeOffset? At, string Evidence)? _location;

    internal void Reset() => _location = null;

    /// <summary>
    /// The journey token of the place the lines read so far put the player at and the marker of
    /// the line that said so; null when the place is unknown.
    /// </summary>
    internal (string Token, string Evidence)? Arrival => _location is { } seen ? (seen.Token, seen.Evidence) : null;

    internal void Observe(string line)
    {
        if (line.Length > 65_536 || !LocationEvidence.Any(marker => line.Contains(marker, StringComparison.Ordinal)))
        {
            return;
        }

        // A location line whose codes have no known root moves the player somewhere unknown.
        _location = JourneyAchievementPolicy.ResolveCity(Hierarchy(line)) is { } token
            ? (token, LocalGameIdentityLine.TryTimestamp(line, DateTimeOffset.MaxValue, out var at, out _) ? at : null,
                LocationEvidence.First(marker => line.Contains(marker, StringComparison.Ordinal)))
            : null;
    }

    /// <summary>
    /// What the lines read so far said, up to at: a location stamped later is not yet known.
    /// </summary>
    internal GameLogSessionSnapshot Snapshot(DateTimeOffset at)
    {
        var location = _location is { } seen && (seen.At is null || seen.At <= at)
            ? Place(seen.Token)
            : GameLogSessionSnapshot.Empty.Location;
        return GameLogSessionSnapshot.Empty with { Location = location };
    }

    /// <summary>
    /// The names of a shared location given as a location code, a journey token or an English or
    /// Chinese place name; null when it names no place with known names.
    /// </summary>
    internal static GameLogLocationSnapshot? FindSharedLocationName(string location)
    {
        var value = location.Trim();
        var token = JourneyAchievementPolicy.Roots.GetValueOrDefault(value)
            ?? PlaceNames.FirstOrDefault(place => place.Key == value
                || place.Value.English.Equals(value, StringComparison.OrdinalIgnoreCase)
                || place.Value.Chinese == value).Key;
        return token is not null && PlaceNames.ContainsKey(token) ? Place(token) : null;
    }

    private static GameLogLocationSnapshot Place(string token) =>
        PlaceNames.TryGetValue(token, out var names)
            ? new("known", names.English, names.Chinese)
            : new("known");

    /// <summary>
    /// Every code of the line in order, each followed by its parents: Stanton1_Lorville_Hospital
    /// gives Stanton1_Lorville_Hospital, Stanton1_Lorville, Stanton1.
    /// </summary>
    private static IEnumerable<string> Hierarchy(string line)
    {
        for (var start = 0; start < line.Length;)
        {
            var length = 0;
            while (start + length < line.Length && (char.IsAsciiLetterOrDigit(line[start + length]) || line[start + length] == '_'))
            {
                length++;
            }

            var code = line.Substring(start, length);
            start += length + 1;
            for (var end = code.Length; end > 0; end = code.LastIndexOf('_', end - 1))
            {
                yield return code[..end];
            }
        }
    }
}
