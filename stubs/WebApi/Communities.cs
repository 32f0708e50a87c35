// Stand-in for the relay's communities (player-created groups): their directory and creation,
// profile and logo, members, roles, admissions, invitations, chat, announcements, audit log,
// hangar sharing and ship image reports, the long-poll activity wait and the notification feed.
// Each change is also pushed to the members it concerns as a realtime event: community.chat.message,
// community.announcements.changed, community.members.changed, community.invitation, else
// community.changed, each with the community's code.
// One POST path per operation, api/communities/v1/<operation>, with the platform bearer; it keeps
// everything it is sent in memory. A refusal answers 403/404/409 with {"code":"communities.<reason>"}.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class Communities(Platform platform, RelayRealtime realtime)
{
    private const string ManageAnnouncements = "announcements.manage";
    private const string ViewAudit = "audit.view";
    private const string ManageRoles = "organization.roles.manage";
    private static readonly TimeSpan DefaultInviteLifetime = TimeSpan.FromHours(72);
    private static readonly HashSet<string> Writes = ["create", "saveProfile", "disband", "deleteLog", "execute", "manageAdmissions",
        "sendInvite", "acceptInvite", "resumeInvite", "saveRoles", "saveMemberRole", "removeMember", "transferOwnership",
        "leaveWithSuccessor", "sendChat", "markChatRead", "manageAnnouncements", "saveHangarSharing", "reportShipImage"];
    private readonly object _gate = new();
    private readonly Dictionary<string, Community> _communities = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Invite> _invites = new(StringComparer.Ordinal);
    private readonly Dictionary<long, long> _activity = [];
    private readonly Dictionary<long, Dictionary<string, ShipShare>> _sharing = [];
    private long _cursor;
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal void Map(WebApplication app) => app.MapPost("/api/communities/v1/{operation}", async (HttpContext http, string operation) =>
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        var body = http.Request.HasJsonContentType() ? await http.Request.ReadFromJsonAsync<JsonElement>() : default;
        if (operation == "wait") return await WaitAsync(family.Member, body, http.RequestAborted);
        lock (_gate)
        {
            try
            {
                var answer = Handle(operation, family.Member, body, platform.OwnsSession(family, http));
                return answer as IResult ?? Results.Json(answer);
            }
            catch (Refusal refusal)
            {
                return Platform.Refused(refusal.Status, "communities." + refusal.Reason);
            }
        }
    });

    /// <summary>
    /// Whether both members belong to the community of <paramref name="code"/>.
    /// </summary>
    internal bool AreMembers(string code, long member, long other)
    {
        lock (_gate)
            return _communities.TryGetValue(code, out var community) && community.Members.ContainsKey(member)
                && community.Members.ContainsKey(other);
    }

    private object Handle(string operation, Member me, JsonElement body, bool ownsSession)
    {
        // Changes are written only for the device that holds the account's session.
        if (!ownsSession && Writes.Contains(operation)) return Platform.Refused(409, "session.replaced");
        var now = DateTimeOffset.UtcNow;
        switch (operation)
        {
            case "read":
                return new
                {
                    schemaVersion = 1,
                    communities = _communities.Values.Where(c => c.Members.ContainsKey(me.Id)).OrderBy(c => c.Name)
                        .Select(c => new { code = c.Code, name = c.Name, role = c.Members[me.Id].Role, memberCount = c.Members.Count,
                            logoImageData = c.Logo, unreadChat = c.Chat.Count(m => m.Sequence > c.Members[me.Id].ReadSequence && m.Author != me) }),
                    directory = _communities.Values.Where(c => !c.Members.ContainsKey(me.Id) && c.Admission != "inviteOnly").OrderBy(c => c.Name)
                        .Select(c => new { code = c.Code, name = c.Name, admission = c.Admission, memberCount = c.Members.Count,
                            applied = c.Applicants.ContainsKey(me.Id) }),
                };
            case "creationOptions":
                return new { schemaVersion = 1, nameMaxLength = 40, descriptionMaxLength = 500, admissionModes = new[] { "open", "approval", "inviteOnly" },
                    ownedLimit = 3, owned = _communities.Values.Count(c => c.Owner == me.Id) };
            case "create":
            {
                var name = Name(body);
                if (_communities.Values.Count(c => c.Owner == me.Id) >= 3) throw new Refusal(409, "limitReached");
                if (_communities.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "nameTaken");
                string code;
                do code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)); while (_communities.ContainsKey(code));
                var community = new Community(code, me.Id)
                {
                    Name = name, Description = Text(body, "description") ?? "", Admission = Admission(body) ?? "open",
                    Logo = Text(body, "logoImageData"), Revision = 1,
                };
                community.Roles.Add(new Role("owner", "Owner", [ManageAnnouncements, ViewAudit, ManageRoles]));
                community.Roles.Add(new Role("member", "Member", []));
                community.Members[me.Id] = new Membership(me, "owner", now) { Community = community };
                _communities[code] = community;
                Log(community, me, "created", name);
                return Workspace(community, me);
            }
            case "workspace":
                return Workspace(Joined(body, me).Community, me);
            case "profile":
            {
                var community = Find(body);
                return new { schemaVersion = 1, code = community.Code, name = community.Name, description = community.Description,
                    admission = community.Admission, memberCount = community.Members.Count, logoImageData = community.Logo,
                    editable = community.Owner == me.Id };
            }
            case "saveProfile":
            {
                var community = Owned(body, me);
                if (Text(body, "name") is not null)
                {
                    var name = Name(body);
                    if (_communities.Values.Any(c => c != community && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new Refusal(409, "nameTaken");
                    community.Name = name;
                }
                community.Description = Text(body, "description") ?? community.Description;
                community.Admission = Admission(body) ?? community.Admission;
                if (Text(body, "logoImageData") is { } logo) community.Logo = logo;
                Log(community, me, "profileChanged", community.Name);
                Touch(community);
                return new { schemaVersion = 1, code = community.Code, name = community.Name, description = community.Description,
                    admission = community.Admission, memberCount = community.Members.Count, logoImageData = community.Logo, editable = true };
            }
            case "media":
            {
                var community = Find(body);
                return new { schemaVersion = 1, code = community.Code, kind = "logo", logoImageData = community.Logo };
            }
            case "disbandPreview":
            {
                var community = Owned(body, me);
                return new { schemaVersion = 1, code = community.Code, name = community.Name, memberCount = community.Members.Count,
                    announcementCount = community.Announcements.Count, messageCount = community.Chat.Count };
            }
            case "disband":
            {
                var community = Owned(body, me);
                if (Text(body, "confirmName") != community.Name) throw new Refusal(409, "confirmationMismatch");
                _communities.Remove(community.Code);
                Touch(community);
                return new { schemaVersion = 1, code = community.Code, disbanded = true };
            }
            case "logs":
            {
                var community = Permitted(body, me, ViewAudit);
                return new { schemaVersion = 1, code = community.Code, entries = community.Logs.OrderByDescending(l => l.Sequence)
                    .Select(l => new { id = l.Id, action = l.Action, actorId = l.Actor.Id.ToString(), actor = l.Actor.Nickname, detail = l.Detail, at = l.At }) };
            }
            case "deleteLog":
            {
                var community = Owned(body, me);
                if (community.Logs.RemoveAll(l => l.Id == Text(body, "logId")) == 0) throw new Refusal(404, "notFound");
                return new { schemaVersion = 1, code = community.Code, deleted = Text(body, "logId") };
            }
            case "execute":
            {
                var community = Find(body);
                switch (Text(body, "action"))
                {
                    case "join":
                        if (community.Members.ContainsKey(me.Id)) throw new Refusal(409, "alreadyMember");
                        if (community.Admission == "inviteOnly") throw new Refusal(403, "inviteRequired");
                        if (community.Admission == "approval")
                        {
                            community.Applicants[me.Id] = (me, now);
                            Touch(community, type: "community.members.changed");
                            return new { schemaVersion = 1, code = community.Code, state = "applied" };
                        }
                        Join(community, me, now);
                        return new { schemaVersion = 1, code = community.Code, state = "joined" };
                    case "cancelJoin":
                        if (!community.Applicants.Remove(me.Id)) throw new Refusal(404, "notFound");
                        Touch(community, type: "community.members.changed");
                        return new { schemaVersion = 1, code = community.Code, state = "none" };
                    case "leave":
                        Joined(body, me);
                        if (community.Owner == me.Id) throw new Refusal(409, "ownerMustTransfer");
                        Leave(community, me);
                        return new { schemaVersion = 1, code = community.Code, state = "left" };
                    default:
                        throw new Refusal(400, "invalidRequest");
                }
            }
            case "admissions":
            {
                var community = Permitted(body, me, ManageRoles);
                return new { schemaVersion = 1, code = community.Code, applicants = community.Applicants.Values
                    .Select(a => new { memberId = a.Member.Id.ToString(), callsign = a.Member.Nickname, appliedAt = a.At }) };
            }
            case "manageAdmissions":
            {
                var community = Permitted(body, me, ManageRoles);
                var id = MemberId(body);
                if (!community.Applicants.Remove(id, out var applicant)) throw new Refusal(404, "notFound");
                var approve = Text(body, "decision") == "approve";
                if (approve) Join(community, applicant.Member, now);
                else Touch(community, type: "community.members.changed");
                Log(community, me, approve ? "admissionApproved" : "admissionRejected", applicant.Member.Nickname);
                return new { schemaVersion = 1, code = community.Code, memberId = id.ToString(), state = approve ? "joined" : "rejected" };
            }
            case "sendInvite":
            {
                var community = Permitted(body, me, ManageRoles);
                var hours = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("expiresInHours", out var h) && h.TryGetDouble(out var value)
                    ? TimeSpan.FromHours(Math.Clamp(value, 0, 24 * 30)) : DefaultInviteLifetime;
                var invitee = Text(body, "memberId") is { } target ? long.Parse(target) : (long?)null;
                var invite = new Invite(Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), community.Code, me, invitee, now, now + hours);
                _invites[invite.Code] = invite;
                if (invitee is { } id) Bump(id, "community.invitation", community.Code);
                Log(community, me, "inviteSent", invitee?.ToString() ?? "link");
                return InviteView(invite, now);
            }
            case "previewInvite":
                return InviteView(Invitation(body, me, now, accepting: false), now);
            case "acceptInvite":
            {
                var invite = Invitation(body, me, now, accepting: true);
                var community = _communities[invite.Community];
                if (community.Members.ContainsKey(me.Id)) throw new Refusal(409, "alreadyMember");
                invite.AcceptedBy = me.Id;
                community.Applicants.Remove(me.Id);
                Join(community, me, now);
                Bump(invite.Inviter.Id, "community.members.changed", community.Code);
                return new { schemaVersion = 1, code = community.Code, state = "joined" };
            }
            case "resumeInvite":
            {
                if (!_invites.TryGetValue(Text(body, "inviteCode") ?? "", out var invite) || invite.Inviter.Id != me.Id) throw new Refusal(404, "notFound");
                if (invite.AcceptedBy is not null) throw new Refusal(409, "inviteUsed");
                invite.ExpiresAt = now + DefaultInviteLifetime;
                return InviteView(invite, now);
            }
            case "invitationOutbox":
                return new { schemaVersion = 1, invitations = _invites.Values.Where(i => i.Inviter.Id == me.Id
                        && (Text(body, "code") is not { } code || string.Equals(i.Community, code, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(i => i.CreatedAt).Select(i => InviteView(i, now)) };
            case "roles":
            {
                var community = Joined(body, me).Community;
                return Roles(community);
            }
            case "saveRoles":
            {
                var community = Permitted(body, me, ManageRoles);
                if (body.GetProperty("revision").GetInt64() != community.Revision) throw new Refusal(409, "refreshRequired");
                var roles = body.GetProperty("roles").EnumerateArray().Select(r => new Role(Text(r, "key") ?? "", Text(r, "name") ?? "",
                    r.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!).ToArray())).ToList();
                if (roles.Any(r => r.Key is "" or "owner" || string.IsNullOrWhiteSpace(r.Name)) || roles.Select(r => r.Key).Distinct().Count() != roles.Count
                    || !roles.Any(r => r.Key == "member") || community.Members.Values.Any(m => m.Role != "owner" && roles.All(r => r.Key != m.Role)))
                    throw new Refusal(409, "roleInvalid");
                community.Roles.RemoveAll(r => r.Key != "owner");
                community.Roles.AddRange(roles);
                community.Revision++;
                Log(community, me, "rolesChanged", string.Join(",", roles.Select(r => r.Key)));
                Touch(community);
                return Roles(community);
            }
            case "memberRole":
            {
                var community = Permitted(body, me, ManageRoles);
                var target = Target(community, body);
                return new { schemaVersion = 1, code = community.Code, memberId = target.Member.Id.ToString(), callsign = target.Member.Nickname,
                    role = target.Role, assignable = community.Roles.Where(r => r.Key != "owner").Select(r => r.Key) };
            }
            case "saveMemberRole":
            {
                var community = Permitted(body, me, ManageRoles);
                var target = Target(community, body);
                var role = Text(body, "roleKey");
                if (target.Role == "owner" || role == "owner" || community.Roles.All(r => r.Key != role)) throw new Refusal(409, "roleInvalid");
                target.Role = role!;
                Log(community, me, "memberRoleChanged", target.Member.Nickname + ":" + role);
                Touch(community, type: "community.members.changed");
                return new { schemaVersion = 1, code = community.Code, memberId = target.Member.Id.ToString(), role };
            }
            case "memberRemoval":
            {
                var community = Permitted(body, me, ManageRoles);
                var target = Target(community, body);
                return new { schemaVersion = 1, code = community.Code, memberId = target.Member.Id.ToString(), callsign = target.Member.Nickname,
                    removable = target.Role != "owner" && target.Member != me };
            }
            case "removeMember":
            {
                var community = Permitted(body, me, ManageRoles);
                var target = Target(community, body);
                if (target.Role == "owner" || target.Member == me) throw new Refusal(403, "notAllowed");
                Leave(community, target.Member);
                Log(community, me, "memberRemoved", target.Member.Nickname);
                return new { schemaVersion = 1, code = community.Code, memberId = target.Member.Id.ToString(), removed = true };
            }
            case "ownershipTransfer" or "ownershipExit":
            {
                var community = Owned(body, me);
                return new { schemaVersion = 1, code = community.Code, candidates = community.Members.Values.Where(m => m.Member != me)
                    .Select(m => new { memberId = m.Member.Id.ToString(), callsign = m.Member.Nickname, role = m.Role }) };
            }
            case "transferOwnership" or "leaveWithSuccessor":
            {
                var community = Owned(body, me);
                var target = Target(community, body);
                if (target.Member == me) throw new Refusal(409, "successorInvalid");
                target.Role = "owner";
                community.Owner = target.Member.Id;
                community.Members[me.Id].Role = community.Roles.Any(r => r.Key == "member") ? "member" : community.Roles[^1].Key;
                Log(community, me, "ownershipTransferred", target.Member.Nickname);
                if (operation == "leaveWithSuccessor") Leave(community, me);
                else Touch(community, type: "community.members.changed");
                return new { schemaVersion = 1, code = community.Code, ownerId = target.Member.Id.ToString(), left = operation == "leaveWithSuccessor" };
            }
            case "chat":
                return new { schemaVersion = 1, conversations = _communities.Values.Where(c => c.Members.ContainsKey(me.Id)).OrderBy(c => c.Name)
                    .Select(c => new { code = c.Code, name = c.Name, latestSequence = c.Chat.Count == 0 ? 0 : c.Chat[^1].Sequence,
                        lastMessage = c.Chat.Count == 0 ? null : c.Chat[^1].Text, readSequence = c.Members[me.Id].ReadSequence,
                        unread = c.Chat.Count(m => m.Sequence > c.Members[me.Id].ReadSequence && m.Author != me) }) };
            case "chatDetail":
            {
                var membership = Joined(body, me);
                return new { schemaVersion = 1, code = membership.Community.Code, readSequence = membership.ReadSequence,
                    messages = membership.Community.Chat.Select(ChatView) };
            }
            case "sendChat":
            {
                var community = Joined(body, me).Community;
                var text = Text(body, "text");
                if (string.IsNullOrWhiteSpace(text) || text.Length > 2000) throw new Refusal(409, "messageInvalid");
                var message = new Message(community.Chat.Count == 0 ? 1 : community.Chat[^1].Sequence + 1, me, text, now);
                community.Chat.Add(message);
                Touch(community, me.Id, "community.chat.message");
                return new { schemaVersion = 1, code = community.Code, message = ChatView(message) };
            }
            case "markChatRead":
            {
                var membership = Joined(body, me);
                var sequence = body.GetProperty("sequence").GetInt64();
                membership.ReadSequence = Math.Max(membership.ReadSequence, Math.Min(sequence, membership.Community.Chat.Count == 0 ? 0 : membership.Community.Chat[^1].Sequence));
                return new { schemaVersion = 1, code = membership.Community.Code, readSequence = membership.ReadSequence };
            }
            case "announcements":
            {
                var membership = Joined(body, me);
                var manager = Allows(membership, ManageAnnouncements);
                return new { schemaVersion = 1, code = membership.Community.Code, manageable = manager, serverTime = now,
                    announcements = membership.Community.Announcements.Where(a => a.Published || manager).OrderByDescending(a => a.PublishedAt ?? a.UpdatedAt)
                        .Select(a => AnnouncementView(a, false)) };
            }
            case "announcementDetail":
            {
                var membership = Joined(body, me);
                var item = membership.Community.Announcements.FirstOrDefault(a => a.Id == Text(body, "id") && (a.Published || Allows(membership, ManageAnnouncements)))
                    ?? throw new Refusal(404, "notFound");
                return new { schemaVersion = 1, code = membership.Community.Code, announcement = AnnouncementView(item, true) };
            }
            case "manageAnnouncements":
            {
                var community = Permitted(body, me, ManageAnnouncements);
                var action = Text(body, "action");
                Announcement item;
                if (action == "create")
                {
                    item = new Announcement(Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(), me) { UpdatedAt = now };
                    community.Announcements.Add(item);
                }
                else
                {
                    item = community.Announcements.FirstOrDefault(a => a.Id == Text(body, "id")) ?? throw new Refusal(404, "notFound");
                    if (body.TryGetProperty("revision", out var revision) && revision.GetInt32() != item.Revision) throw new Refusal(409, "announcementsChanged");
                }
                switch (action)
                {
                    case "create" or "update":
                        item.Title = Text(body, "title") ?? item.Title;
                        item.Content = Text(body, "content") ?? item.Content;
                        if (string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 120 || item.Content.Length > 5000)
                        {
                            if (action == "create") community.Announcements.Remove(item);
                            throw new Refusal(409, "announcementInvalid");
                        }
                        break;
                    case "publish":
                        item.Published = true;
                        item.PublishedAt = now;
                        break;
                    case "delete":
                        community.Announcements.Remove(item);
                        break;
                    default:
                        throw new Refusal(400, "invalidRequest");
                }
                item.Revision++;
                item.UpdatedAt = now;
                Log(community, me, "announcement." + action, item.Title);
                Touch(community, type: "community.announcements.changed");
                return new { schemaVersion = 1, code = community.Code, announcement = AnnouncementView(item, true) };
            }
            case "hangarSharing":
                return new { schemaVersion = 1, communities = _communities.Values.Where(c => c.Members.ContainsKey(me.Id)).OrderBy(c => c.Name)
                    .Select(c => new { code = c.Code, name = c.Name, shared = c.Members[me.Id].SharesHangar }),
                    ships = Shares(me.Id).Values.Select(s => ShipView(s, me)) };
            case "saveHangarSharing":
            {
                var membership = Joined(body, me);
                membership.SharesHangar = body.GetProperty("shared").GetBoolean();
                if (body.TryGetProperty("ships", out var ships) && ships.ValueKind == JsonValueKind.Array)
                {
                    var kept = new Dictionary<string, ShipShare>(StringComparer.Ordinal);
                    foreach (var ship in ships.EnumerateArray())
                        kept[Text(ship, "id") ?? throw new Refusal(400, "invalidRequest")] = new ShipShare(Text(ship, "id")!, Text(ship, "name") ?? "",
                            Text(ship, "model") ?? "", Text(ship, "imageData"));
                    _sharing[me.Id] = kept;
                }
                Touch(membership.Community);
                return new { schemaVersion = 1, code = membership.Community.Code, shared = membership.SharesHangar, shipCount = Shares(me.Id).Count };
            }
            case "ships":
            {
                var community = Joined(body, me).Community;
                return new { schemaVersion = 1, code = community.Code, ships = community.Members.Values.Where(m => m.SharesHangar)
                    .SelectMany(m => Shares(m.Member.Id).Values.Select(s => ShipView(s, m.Member))) };
            }
            case "shipImage":
            {
                var community = Joined(body, me).Community;
                var owner = Target(community, body);
                if (!owner.SharesHangar || !Shares(owner.Member.Id).TryGetValue(Text(body, "shipId") ?? "", out var ship) || ship.Image is null
                    || ship.Reports.Count >= 3) throw new Refusal(404, "notFound");
                return new { schemaVersion = 1, code = community.Code, memberId = owner.Member.Id.ToString(), shipId = ship.Id, imageData = ship.Image };
            }
            case "reportShipImage":
            {
                var community = Joined(body, me).Community;
                var owner = Target(community, body);
                if (!owner.SharesHangar || !Shares(owner.Member.Id).TryGetValue(Text(body, "shipId") ?? "", out var ship) || ship.Image is null)
                    throw new Refusal(404, "notFound");
                if (owner.Member == me) throw new Refusal(403, "notAllowed");
                if (!ship.Reports.Add(me.Id)) throw new Refusal(409, "alreadyReported");
                return new { schemaVersion = 1, code = community.Code, shipId = ship.Id, state = "reported" };
            }
            case "notifications":
                return new { schemaVersion = 1, serverTime = now, sources = _communities.Values.Where(c => c.Members.ContainsKey(me.Id)).OrderBy(c => c.Code)
                    .Select(c => new { code = c.Code, name = c.Name, joinedAt = c.Members[me.Id].JoinedAt, managementAvailable = Allows(c.Members[me.Id], ManageRoles),
                        tasks = Allows(c.Members[me.Id], ManageRoles) ? c.Applicants.Keys.Select(id => "admission:" + id).ToArray() : [],
                        announcements = c.Announcements.Where(a => a.Published).OrderByDescending(a => a.PublishedAt).Take(100)
                            .Select(a => new { id = a.Id, published = a.Published, publishedAt = a.PublishedAt }),
                        latestChat = c.Chat.Where(m => m.Author != me).Select(m => (DateTimeOffset?)m.SentAt).LastOrDefault() }) };
            default:
                throw new Refusal(404, "unavailable");
        }
    }

    /// <summary>
    /// Waits until something changes for <paramref name="me"/> after the cursor it names, at most
    /// timeoutSeconds (up to 25).
    /// </summary>
    private async Task<IResult> WaitAsync(Member me, JsonElement body, CancellationToken token)
    {
        var after = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("cursor", out var c) && c.TryGetInt64(out var v) ? v : 0;
        var seconds = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("timeoutSeconds", out var t) && t.TryGetInt32(out var s) ? Math.Clamp(s, 0, 25) : 25;
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
        while (true)
        {
            Task changed;
            lock (_gate)
            {
                var current = _activity.GetValueOrDefault(me.Id);
                if (current > after || DateTime.UtcNow >= deadline)
                    return Results.Json(new { schemaVersion = 1, cursor = current, changed = current > after });
                changed = _changed.Task;
            }
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) continue;
            try { await changed.WaitAsync(left, token); }
            catch (TimeoutException) { }
        }
    }

    private void Touch(Community community, long except = 0, string type = "community.changed")
    {
        foreach (var id in community.Members.Keys.Concat(community.Applicants.Keys)) if (id != except) Bump(id, type, community.Code);
    }

    private void Bump(long member, string type, string code)
    {
        _activity[member] = ++_cursor;
        Interlocked.Exchange(ref _changed, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
        realtime.Push(member, type, new { code });
    }

    private void Join(Community community, Member member, DateTimeOffset now)
    {
        community.Members[member.Id] = new Membership(member, "member", now) { Community = community };
        Log(community, member, "joined", member.Nickname);
        Touch(community, type: "community.members.changed");
    }

    private void Leave(Community community, Member member)
    {
        community.Members.Remove(member.Id);
        Bump(member.Id, "community.members.changed", community.Code);
        Log(community, member, "left", member.Nickname);
        Touch(community, type: "community.members.changed");
    }

    private static void Log(Community community, Member actor, string action, string detail) =>
        community.Logs.Add(new LogEntry(Guid.NewGuid().ToString("N"), community.Logs.Count == 0 ? 1 : community.Logs[^1].Sequence + 1, actor, action, detail, DateTimeOffset.UtcNow));

    private Dictionary<string, ShipShare> Shares(long member) =>
        _sharing.TryGetValue(member, out var ships) ? ships : _sharing[member] = new(StringComparer.Ordinal);

    private Community Find(JsonElement body) =>
        _communities.TryGetValue(Text(body, "code") ?? "", out var community) ? community : throw new Refusal(404, "notFound");

    private Membership Joined(JsonElement body, Member me)
    {
        var community = Find(body);
        var membership = community.Members.GetValueOrDefault(me.Id) ?? throw new Refusal(403, "notMember");
        membership.Community = community;
        return membership;
    }

    private Community Owned(JsonElement body, Member me)
    {
        var membership = Joined(body, me);
        return membership.Community.Owner == me.Id ? membership.Community : throw new Refusal(403, "notAllowed");
    }

    private Community Permitted(JsonElement body, Member me, string permission)
    {
        var membership = Joined(body, me);
        return Allows(membership, permission) ? membership.Community : throw new Refusal(403, "notAllowed");
    }

    private static bool Allows(Membership membership, string permission) => membership.Community.Owner == membership.Member.Id
        || membership.Community.Roles.FirstOrDefault(r => r.Key == membership.Role)?.Permissions.Contains(permission) == true;

    private static Membership Target(Community community, JsonElement body)
    {
        var membership = community.Members.GetValueOrDefault(MemberId(body)) ?? throw new Refusal(404, "memberNotFound");
        membership.Community = community;
        return membership;
    }

    private Invite Invitation(JsonElement body, Member me, DateTimeOffset now, bool accepting)
    {
        if (!_invites.TryGetValue(Text(body, "inviteCode") ?? "", out var invite) || !_communities.ContainsKey(invite.Community)
            || invite.Invitee is { } invitee && invitee != me.Id) throw new Refusal(404, "notFound");
        if (accepting && invite.AcceptedBy is not null) throw new Refusal(409, "inviteUsed");
        if (accepting && invite.ExpiresAt <= now) throw new Refusal(409, "inviteExpired");
        return invite;
    }

    private object InviteView(Invite invite, DateTimeOffset now)
    {
        var community = _communities.GetValueOrDefault(invite.Community);
        return new { schemaVersion = 1, inviteCode = invite.Code, code = invite.Community, name = community?.Name, memberCount = community?.Members.Count,
            inviter = invite.Inviter.Nickname, inviteeId = invite.Invitee?.ToString(), createdAt = invite.CreatedAt, expiresAt = invite.ExpiresAt,
            state = invite.AcceptedBy is not null ? "accepted" : community is null ? "void" : invite.ExpiresAt <= now ? "expired" : "pending" };
    }

    private object Workspace(Community community, Member me)
    {
        var mine = community.Members[me.Id];
        mine.Community = community;
        return new
        {
            schemaVersion = 1, code = community.Code, name = community.Name, description = community.Description, admission = community.Admission,
            ownerId = community.Owner.ToString(), role = mine.Role, revision = community.Revision,
            permissions = new[] { ManageAnnouncements, ViewAudit, ManageRoles }.Where(p => Allows(mine, p)),
            members = community.Members.Values.OrderBy(m => m.JoinedAt).Select(m => new { memberId = m.Member.Id.ToString(), callsign = m.Member.Nickname,
                role = m.Role, joinedAt = m.JoinedAt }),
            pendingAdmissions = Allows(mine, ManageRoles) ? community.Applicants.Count : 0,
        };
    }

    private static object Roles(Community community) => new { schemaVersion = 1, code = community.Code, revision = community.Revision,
        roles = community.Roles.Select(r => new { key = r.Key, name = r.Name, permissions = r.Permissions,
            memberCount = community.Members.Values.Count(m => m.Role == r.Key) }) };

    private static object ChatView(Message message) => new { sequence = message.Sequence, authorId = message.Author.Id.ToString(),
        author = message.Author.Nickname, text = message.Text, sentAt = message.SentAt };

    private static object AnnouncementView(Announcement item, bool content) => new { id = item.Id, title = item.Title,
        content = content ? item.Content : null, published = item.Published, publishedAt = item.PublishedAt, revision = item.Revision,
        author = item.Author.Nickname, updatedAt = item.UpdatedAt };

    private static object ShipView(ShipShare ship, Member owner) => new { memberId = owner.Id.ToString(), callsign = owner.Nickname, shipId = ship.Id,
        name = ship.Name, model = ship.Model, hasImage = ship.Image is not null && ship.Reports.Count < 3 };

    private static string Name(JsonElement body) => Text(body, "name")?.Trim() is { Length: > 0 and <= 40 } name && !name.Any(char.IsControl)
        ? name : throw new Refusal(409, "nameInvalid");

    private static string? Admission(JsonElement body) => Text(body, "admission") switch
    {
        null => null,
        "open" or "approval" or "inviteOnly" => Text(body, "admission"),
        _ => throw new Refusal(409, "admissionInvalid"),
    };

    private static long MemberId(JsonElement body) => long.TryParse(Text(body, "memberId"), out var id) ? id : throw new Refusal(404, "memberNotFound");

    private static string? Text(JsonElement body, string name) => Platform.Text(body, name);

    private sealed class Refusal(int status, string reason) : Exception(reason)
    {
        internal int Status { get; } = status;
        internal string Reason { get; } = reason;
    }

    private sealed class Community(string code, long owner)
    {
        internal string Code { get; } = code;
        internal long Owner { get; set; } = owner;
        internal string Name { get; set; } = "";
        internal string Description { get; set; } = "";
        internal string Admission { get; set; } = "open";
        internal string? Logo { get; set; }
        internal long Revision { get; set; }
        internal List<Role> Roles { get; } = [];
        internal Dictionary<long, Membership> Members { get; } = [];
        internal Dictionary<long, (Member Member, DateTimeOffset At)> Applicants { get; } = [];
        internal List<Message> Chat { get; } = [];
        internal List<Announcement> Announcements { get; } = [];
        internal List<LogEntry> Logs { get; } = [];
    }

    private sealed class Membership(Member member, string role, DateTimeOffset joinedAt)
    {
        internal Member Member { get; } = member;
        internal string Role { get; set; } = role;
        internal DateTimeOffset JoinedAt { get; } = joinedAt;
        internal long ReadSequence { get; set; }
        internal bool SharesHangar { get; set; }
        internal Community Community { get; set; } = null!;
    }

    private sealed record Role(string Key, string Name, string[] Permissions);

    private sealed record Message(long Sequence, Member Author, string Text, DateTimeOffset SentAt);

    private sealed record LogEntry(string Id, long Sequence, Member Actor, string Action, string Detail, DateTimeOffset At);

    private sealed class Announcement(string id, Member author)
    {
        internal string Id { get; } = id;
        internal Member Author { get; } = author;
        internal string Title { get; set; } = "";
        internal string Content { get; set; } = "";
        internal bool Published { get; set; }
        internal DateTimeOffset? PublishedAt { get; set; }
        internal DateTimeOffset UpdatedAt { get; set; }
        internal int Revision { get; set; }
    }

    private sealed class Invite(string code, string community, Member inviter, long? invitee, DateTimeOffset createdAt, DateTimeOffset expiresAt)
    {
        internal string Code { get; } = code;
        internal string Community { get; } = community;
        internal Member Inviter { get; } = inviter;
        internal long? Invitee { get; } = invitee;
        internal DateTimeOffset CreatedAt { get; } = createdAt;
        internal DateTimeOffset ExpiresAt { get; set; } = expiresAt;
        internal long? AcceptedBy { get; set; }
    }

    private sealed record ShipShare(string Id, string Name, string Model, string? Image)
    {
        internal HashSet<long> Reports { get; } = [];
    }
}
