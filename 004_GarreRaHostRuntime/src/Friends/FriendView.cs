/*
 * Shapes the friends data that goes out as JSON. FriendView holds one person's public fields,
 * while its JsonIgnore properties (account id, observed presence and the addable, blockable and
 * chat flags) stay on the server side. SharedLabels is worked out from Shared by looking up ship
 * and location names through GameLogSessionTracker. FriendsView groups these entries into friends,
 * incoming, outgoing, blocked and result lists, and adds a schema version.
 */
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Friends;

internal sealed record FriendView(
    string Callsign,
    string GameId,
    string Relationship,
    string AvatarImageData,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Properties marked JsonIgnore are left out of the output; when not set, AccountId is empty
    /// and all three flags are true.
    /// </summary>
    [JsonIgnore]
    public string AccountId { get; init; } = "";
    [JsonIgnore]
    public string? ObservedPresence { get; init; }
    [JsonIgnore]
    public bool Addable { get; init; } = true;
    [JsonIgnore]
    public bool Blockable { get; init; } = true;
    [JsonIgnore]
    public bool ChatAvailable { get; init; } = true;
    public string? TargetRef { get; init; }
    public string? ConversationKey { get; init; }
    public string? ChatTargetRef { get; init; }
    public string[] Actions { get; init; } = [];
    public FriendSharedWire? Shared { get; init; }
    /// <summary>
    /// Has a getter but no JsonIgnore, so it is serialized, and the lookup runs again on every
    /// read.
    /// </summary>
    public FriendSharedLabels? SharedLabels => FriendSharedLabels.From(Shared);
}

internal sealed record FriendDisplayNames(
    string En,
    string ZhHans,
    string? ZhHant = null);

internal sealed record FriendSharedLabels(
    FriendDisplayNames? Ship,
    FriendDisplayNames? Location)
{
    /// <summary>
    /// Returns null when shared is null or neither name resolves, and blank strings skip the
    /// lookup. Location gets only two names, so its ZhHant stays null.
    /// </summary>
    internal static FriendSharedLabels? From(FriendSharedWire? shared)
    {
        if (shared is null)
            return null;
        var ship = string.IsNullOrWhiteSpace(shared.Ship)
            ? null
            : GameLogSessionTracker.FindSharedShipName(shared.Ship);
        var location = string.IsNullOrWhiteSpace(shared.Location)
            ? null
            : GameLogSessionTracker.FindSharedLocationName(shared.Location);
        return ship is null && location is null
            ? null
            : new FriendSharedLabels(
                ship is null
                    ? null
                    : new FriendDisplayNames(
                        ship.EnglishName,
                        ship.ChineseName,
                        ship.TraditionalChineseName),
                location is null
                    ? null
                    : new FriendDisplayNames(location.EnglishName, location.ChineseName));
    }
}

internal sealed record FriendsView(
    string Query,
    DateTimeOffset? RefreshedAt,
    FriendView[] Friends,
    FriendView[] Incoming,
    FriendView[] Outgoing,
    FriendView[] Blocked,
    FriendView[] Results)
{
    /// <summary>
    /// A fixed value written out with every view.
    /// </summary>
    public int SchemaVersion => 1;
}
