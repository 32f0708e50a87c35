/*
 * Immutable record for a community-published ship; a null image media id is left out when
 * serialized to JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Hangar;

internal sealed record CommunityPublishedShip(
    string Id,
    string Code,
    string DisplayName,
    DateTimeOffset AddedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ImageMediaId = null);
