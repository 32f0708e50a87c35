namespace GarreRa.HostRuntime.PartyRooms;

/// <summary>
/// One context tag a party room can carry (what the room is about), with its display name.
/// </summary>
public sealed record PartyRoomContextTag(string Id, string Name);
