/*
 * Describes a friend's shared presence, server, ship, location and last-online data for JSON;
 * every field is optional, and the hour and day summaries are omitted from output when null.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Friends;

internal sealed record FriendSharedWire(
    string? Presence = null,
    bool? SameServer = null,
    string? ServerId = null,
    string? ServerRegion = null,
    string? Ship = null,
    string? Location = null,
    DateTimeOffset? LastOnlineAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? LastOnlineHour = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? LastOnlineDays = null);
