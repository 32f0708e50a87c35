namespace GarreRa.Core.PartyRooms;

/// <summary>
/// One party room in a directory listing. No caller reads its members yet.
/// </summary>
public sealed record class PartyRoomSnapshot;
