// Stand-in for the relay's party rooms: members who used the app open a room, invite other members
// (the invitation also comes as a direct message from the inviter; a member who blocked the inviter
// is not invited), join a room (one at a time, up
// to its capacity), decline an invitation and leave; a room whose last member left is gone, and a
// host who leaves hands the room to the next member. Every member
// reads the directory of open rooms with the invitations it received and sent; what changes for a
// member is pushed to it through the realtime stand-in.
using System.Text.Json;

/// <summary>
/// The open rooms and the invitations to them, in memory.
/// </summary>
internal sealed class PartyRoomsRelay(Platform platform, RelayRealtime realtime, SocialRelay social)
{
    private static readonly TimeSpan InvitationLifetime = TimeSpan.FromMinutes(30);
    private readonly object _gate = new();
    private readonly Dictionary<string, Room> _rooms = [];
    private readonly Dictionary<string, Invitation> _invitations = [];

    internal static PartyRoomsRelay Map(WebApplication app, Platform platform, RelayRealtime realtime, SocialRelay social)
    {
        var rooms = new PartyRoomsRelay(platform, realtime, social);
        app.MapGet("/api/party-rooms/v1", (HttpContext http) =>
            platform.Bearer(http) is not { } family ? Results.Unauthorized() : Results.Json(rooms.Directory(family.Member.Id)));
        app.MapPost("/api/party-rooms/v1/{action}", async (HttpContext http, string action) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            if (!platform.OwnsSession(family, http)) return Platform.Refused(409, "session.replaced");
            return rooms.Execute(family.Member, action, await http.Request.ReadFromJsonAsync<JsonElement>());
        });
        return rooms;
    }

    private object Directory(long member)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var expired in _invitations.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToArray())
                _invitations.Remove(expired);
            object View(Invitation invitation) => new
            {
                invitation.InvitationId, invitation.RoomId, roomTitle = _rooms[invitation.RoomId].Title,
                fromRef = invitation.From.ToString(), toRef = invitation.To.ToString(), invitation.ExpiresAt,
            };
            return new
            {
                rooms = _rooms.Values.OrderBy(room => room.CreatedAt).Select(room => new
                {
                    room.Id, room.Title, room.Tags, hostRef = room.Members[0].ToString(),
                    memberRefs = room.Members.Select(id => id.ToString()).ToArray(), room.Capacity, room.CreatedAt,
                }).ToArray(),
                currentRoomId = RoomOf(member)?.Id,
                serverTime = now,
                supportsHostTransfer = true,
                receivedInvitations = _invitations.Values.Where(invitation => invitation.To == member).Select(View).ToArray(),
                sentInvitations = _invitations.Values.Where(invitation => invitation.From == member).Select(View).ToArray(),
            };
        }
    }

    private Room? RoomOf(long member) => _rooms.Values.FirstOrDefault(room => room.Members.Contains(member));

    /// <summary>
    /// One room command; an unknown room or invitation, a full room, a second room, an invitation
    /// from outside the room and one to a member who blocked the inviter are refused with their reason.
    /// </summary>
    private IResult Execute(Member member, string action, JsonElement body)
    {
        var told = new List<long>();
        lock (_gate)
        {
            var room = Platform.Text(body, "roomId") is { } roomId ? _rooms.GetValueOrDefault(roomId) : null;
            switch (action)
            {
                case "create":
                    var title = Platform.Text(body, "title")?.Trim();
                    if (string.IsNullOrEmpty(title) || title.Length > 64) return Platform.Refused(400, "partyRooms.title_invalid");
                    if (RoomOf(member.Id) is not null) return Platform.Refused(409, "partyRooms.already_in_room");
                    var capacity = body.TryGetProperty("capacity", out var size) && size.TryGetInt32(out var given) ? given : 4;
                    if (capacity is < 2 or > 16) return Platform.Refused(400, "partyRooms.capacity_invalid");
                    var tags = body.TryGetProperty("tags", out var list) && list.ValueKind == JsonValueKind.Array
                        ? list.EnumerateArray().Where(tag => tag.ValueKind == JsonValueKind.String).Select(tag => tag.GetString()!).Take(8).ToArray() : [];
                    var created = new Room(Guid.NewGuid().ToString("N"), title, tags, capacity, DateTimeOffset.UtcNow);
                    created.Members.Add(member.Id);
                    _rooms.Add(created.Id, created);
                    break;
                case "invite":
                    if (room is null) return Platform.Refused(404, "partyRooms.room_not_found");
                    if (!room.Members.Contains(member.Id)) return Platform.Refused(403, "partyRooms.not_in_room");
                    if (!long.TryParse(Platform.Text(body, "targetRef"), out var target) || platform.Member(target) is null)
                        return Platform.Refused(404, "partyRooms.target_unknown");
                    if (room.Members.Contains(target)) return Platform.Refused(409, "partyRooms.already_in_room");
                    if (social.Blocked(target, member.Id)) return Platform.Refused(403, "partyRooms.blocked");
                    var invitation = new Invitation(Guid.NewGuid().ToString("N"), room.Id, member.Id, target, DateTimeOffset.UtcNow + InvitationLifetime);
                    _invitations.Add(invitation.InvitationId, invitation);
                    social.PostInvitation(member.Id, target, $"{member.Nickname} invites you to {room.Title}", new
                    {
                        title = room.Title, summary = $"{room.Members.Count}/{room.Capacity} aboard", invitation.InvitationId, invitation.ExpiresAt,
                    });
                    told.Add(target);
                    break;
                case "join":
                    if (room is null) return Platform.Refused(404, "partyRooms.room_not_found");
                    if (RoomOf(member.Id) is not null) return Platform.Refused(409, "partyRooms.already_in_room");
                    if (room.Members.Count >= room.Capacity) return Platform.Refused(409, "partyRooms.room_full");
                    foreach (var taken in _invitations.Where(pair => pair.Value.RoomId == room.Id && pair.Value.To == member.Id).Select(pair => pair.Key).ToArray())
                        _invitations.Remove(taken);
                    told.AddRange(room.Members);
                    room.Members.Add(member.Id);
                    break;
                case "decline":
                    if (Platform.Text(body, "invitationId") is not { } id || !_invitations.TryGetValue(id, out var declined) || declined.To != member.Id)
                        return Platform.Refused(404, "partyRooms.invitation_not_found");
                    _invitations.Remove(id);
                    told.Add(declined.From);
                    break;
                case "leave":
                    if (room is null) return Platform.Refused(404, "partyRooms.room_not_found");
                    if (!room.Members.Remove(member.Id)) return Platform.Refused(403, "partyRooms.not_in_room");
                    told.AddRange(room.Members);
                    if (room.Members.Count == 0)
                    {
                        _rooms.Remove(room.Id);
                        foreach (var gone in _invitations.Where(pair => pair.Value.RoomId == room.Id).Select(pair => pair.Key).ToArray())
                            _invitations.Remove(gone);
                    }
                    break;
                default:
                    return Results.NotFound();
            }
        }
        foreach (var other in told) realtime.Push(other, "partyRooms.changed", new { action, from = member.Id.ToString() });
        return Results.Json(Directory(member.Id));
    }

    private sealed record Room(string Id, string Title, string[] Tags, int Capacity, DateTimeOffset CreatedAt)
    {
        internal List<long> Members { get; } = [];
    }

    private sealed record Invitation(string InvitationId, string RoomId, long From, long To, DateTimeOffset ExpiresAt);
}
