namespace GarreRa.Core.PartyRooms;

/// <summary>
/// One party room in a directory listing: its title and context tags, its host, its members and
/// how many it takes.
/// </summary>
public sealed record class PartyRoomSnapshot(
    string Id,
    string Title,
    string[] Tags,
    string HostRef,
    string[] MemberRefs,
    int Capacity,
    DateTimeOffset CreatedAt);
