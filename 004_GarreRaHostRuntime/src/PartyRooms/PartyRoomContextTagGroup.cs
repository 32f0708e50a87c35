using System.Collections.Generic;

namespace GarreRa.HostRuntime.PartyRooms;

/// <summary>
/// Human-readable grouping for context tags.
/// </summary>
public sealed record PartyRoomContextTagGroup(
    string Id,
    string Name,
    IReadOnlyList<PartyRoomContextTag> Tags);
