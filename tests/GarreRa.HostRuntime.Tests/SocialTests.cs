/*
 * Two signed-in players share one web API stub, and each has its own started host and browser
 * client. The tests drive them through social requests and check the replies: friend search,
 * requests and paging, direct messages gated by privacy, realtime wait wake-ups, shared live
 * activity, and party room invitations. Player carries the account context and the generation from
 * its last account.changed event and stamps both on every request it sends. A sign-in again
 * replaces both. Most tests read friends for both players before one acts on the other. Text,
 * Status and Code come from AccountTests through the static import.
 */
using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class SocialTests
{
    /// <summary>
    /// A player signed in on its own started host, with its own browser (so its own member).
    /// </summary>
    internal sealed class Player : IAsyncDisposable
    {
        /// <summary>
        /// The constructor is private, so a Player is only built by SignInAsync after the login
        /// reply and its account.changed event have both been read.
        /// </summary>
        private Player(HostConnection host, HttpClient browser, JsonNode context, long generation, string name)
        {
            Host = host; Browser = browser; Context = context; Generation = generation; Name = name;
        }

        internal HostConnection Host { get; }
        internal HttpClient Browser { get; }
        /// <summary>
        /// Context and Generation are set again only by SignInAgainAsync. RequestAsync reads them
        /// on each call, so later requests carry the newest sign-in.
        /// </summary>
        internal JsonNode Context { get; private set; }
        internal long Generation { get; private set; }
        internal string Name { get; }
        /// <summary>
        /// The account context's subject is the reference that other players pass as targetRef, and
        /// that directories and rooms list back as targetRef or memberRefs.
        /// </summary>
        internal string Ref => Text(Context["subject"])!;

        /// <summary>
        /// Each call makes a new browser from the stub and starts a host with settings built from
        /// that browser, so two calls on one stub give two separate members. The generation comes
        /// from the account.changed event that follows the login, and the name comes from the login
        /// payload's displayName. A dataRoot lets a test seed files in the host's data folder
        /// before it starts.
        /// </summary>
        internal static async Task<Player> SignInAsync(WebApiStub stub, string? dataRoot = null)
        {
            var browser = stub.Browser();
            var host = await HostConnection.StartAsync(dataRoot, stub.Settings(browser));
            var login = await host.RequestAsync("account.login");
            var generation = await EventAsync(host, "account.changed");
            return new(host, browser, login["accountContext"]!, generation, Text(login["payload"]!["displayName"])!);
        }

        /// <summary>
        /// Returns the whole reply without checking its status, so tests use it where they expect
        /// an error code instead of a payload.
        /// </summary>
        internal Task<JsonNode> RequestAsync(string name, object? payload = null) => Host.RequestAsync(name, payload, Generation, Context);

        /// <summary>
        /// Signs out and in again as the same member.
        /// </summary>
        internal async Task SignInAgainAsync()
        {
            // The logout's own account.changed event is awaited first, so the next one read
            // belongs to the new login and its generation replaces the old one.
            await PayloadAsync("account.logout");
            await EventAsync(Host, "account.changed");
            var login = await Host.RequestAsync("account.login", generation: LastChanged(Host));
            Generation = await EventAsync(Host, "account.changed");
            Context = login["accountContext"]!;
        }

        /// <summary>
        /// Reads on until the response of <paramref name="correlation"/>.
        /// </summary>
        internal async Task<JsonNode> ResponseAsync(string correlation)
        {
            // Replies with any other correlation id are read and dropped. There is no limit on the
            // loop, so it waits as long as the host sends nothing matching. It pairs with
            // Host.SendAsync, which returns the correlation id to look for.
            while (true)
            {
                var reply = await Host.ReadAsync();
                if (Text(reply["correlationId"]) == correlation) return reply["payload"]!;
            }
        }

        /// <summary>
        /// Only the transport status must be "ok". Outcomes such as a rejected friend request or a
        /// refused message still arrive with status ok and carry their error inside the payload.
        /// </summary>
        internal async Task<JsonNode> PayloadAsync(string name, object? payload = null)
        {
            var reply = await RequestAsync(name, payload);
            Assert.True(Status(reply) == "ok", reply.ToJsonString());
            return reply["payload"]!;
        }

        /// <summary>
        /// The host is disposed before the browser that its settings were built from.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Host.DisposeAsync();
            Browser.Dispose();
        }
    }

    /// <summary>
    /// A missing group throws rather than reading as an empty list.
    /// </summary>
    internal static string[] Refs(JsonNode directory, string group) =>
        [.. directory[group]!.AsArray().Select(row => Text(row!["targetRef"])!)];

    [Fact]
    public async Task AFriendRequestIsFoundSentAndAcceptedBetweenTwoPlayers()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var nova = await Player.SignInAsync(stub);
        await using var vega = await Player.SignInAsync(stub);
        // Vega has no friends before the exchange starts.
        await nova.PayloadAsync("friends.read");
        Assert.Empty(Refs(await vega.PayloadAsync("friends.read"), "friends"));

        // Searching by Vega's display name finds exactly Vega, offers the "add" action and reports
        // a total of 1.
        var found = await nova.PayloadAsync("friends.read", new { schemaVersion = 1, query = vega.Name });
        Assert.Equal([vega.Ref], Refs(found, "results"));
        Assert.Contains("add", found["results"]![0]!["actions"]!.AsArray().Select(action => Text(action)));
        Assert.Equal(1, found["page"]!["total"]!.GetValue<int>());

        // A request to oneself is an ok reply whose payload says rejected with
        // friends.self_request, not a failed reply.
        var self = await nova.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "add", targetRef = nova.Ref });
        Assert.Equal("rejected", Text(self["status"]));
        Assert.Equal("friends.self_request", Text(self["error"]));

        // The sender's returned directory already lists the target as outgoing.
        var sent = await nova.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "add", targetRef = vega.Ref });
        Assert.Equal("done", Text(sent["status"]));
        Assert.Equal([vega.Ref], Refs(sent["directory"]!, "outgoing"));

        var incoming = await vega.PayloadAsync("friends.read");
        Assert.Equal([nova.Ref], Refs(incoming, "incoming"));
        Assert.Equal(nova.Name, Text(incoming["incoming"]![0]!["callsign"]));
        // Accepting moves Nova into Vega's friends, and Nova's outgoing entry is gone once Nova
        // reads again.
        var accepted = await vega.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "accept", targetRef = nova.Ref });
        Assert.Equal([nova.Ref], Refs(accepted["directory"]!, "friends"));

        var friends = await nova.PayloadAsync("friends.read");
        Assert.Equal([vega.Ref], Refs(friends, "friends"));
        Assert.Empty(Refs(friends, "outgoing"));
        // Paging is held to the snapshot from the previous read, which has one friend. Offset 1
        // equals that count and gives an empty page. Offset 2 lies past the end and is refused as
        // friends.invalid_request.
        var again = await nova.PayloadAsync("friends.read", new
        {
            schemaVersion = 1, snapshotId = Text(friends["page"]!["snapshotId"]), offset = 1,
        });
        Assert.Empty(Refs(again, "friends"));
        var beyond = await nova.RequestAsync("friends.read", new
        {
            schemaVersion = 1, snapshotId = Text(friends["page"]!["snapshotId"]), offset = 2,
        });
        Assert.Equal("friends.invalid_request", Code(beyond));
    }

    [Fact]
    public async Task AMessageSentByOnePlayerIsReadByTheOtherAsTheirPrivacyAllows()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var nova = await Player.SignInAsync(stub);
        await using var vega = await Player.SignInAsync(stub);
        await nova.PayloadAsync("friends.read");
        await vega.PayloadAsync("friends.read");

        // With friend requests closed, Nova's add is refused with requests_closed. A message to a
        // non-friend is refused under Vega's default direct-message setting.
        var closed = await vega.PayloadAsync("friendRequests.privacyWrite", new { schemaVersion = 1, allowFriendRequests = false });
        Assert.False(closed["allowFriendRequests"]!.GetValue<bool>());
        var refused = await nova.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "add", targetRef = vega.Ref });
        Assert.Equal("friends.requests_closed", Text(refused["error"]));
        var stranger = await nova.PayloadAsync("directMessages.send", new { schemaVersion = 1, targetRef = vega.Ref, text = "o7" });
        Assert.Equal("directMessages.not_allowed", Text(stranger["error"]));

        // Once Vega accepts messages from non-friends, Nova's message is sent, but a
        // 1001-character text is still refused for its length.
        await vega.PayloadAsync("directMessages.privacyWrite", new { schemaVersion = 1, allowNonFriends = true });
        Assert.True((await vega.PayloadAsync("directMessages.privacyRead"))["allowNonFriends"]!.GetValue<bool>());
        var sent = await nova.PayloadAsync("directMessages.send", new { schemaVersion = 1, targetRef = vega.Ref, text = "o7, fly with me?" });
        Assert.Equal("sent", Text(sent["status"]));
        var tooLong = await nova.PayloadAsync("directMessages.send", new { schemaVersion = 1, targetRef = vega.Ref, text = new string('a', 1001) });
        Assert.Equal("directMessages.message_too_long", Text(tooLong["error"]));

        var history = await vega.PayloadAsync("directMessages.read", new { schemaVersion = 1, targetRef = nova.Ref });
        var message = Assert.Single(history["messages"]!.AsArray())!;
        Assert.Equal("o7, fly with me?", Text(message["text"]));
        Assert.Equal("incoming", Text(message["direction"]));
        // Nova takes messages from friends only, so Vega cannot answer yet.
        Assert.False(history["canSend"]!.GetValue<bool>());
        // Marking read through the message's own sequence number leaves no unread messages in the
        // conversation.
        var receipt = await vega.PayloadAsync("directMessages.markRead", new
        {
            schemaVersion = 1, targetRef = nova.Ref, throughSequence = message["sequence"]!.GetValue<long>(),
        });
        Assert.Equal(0, receipt["unreadCount"]!.GetValue<int>());

        var played = await nova.PayloadAsync("recentlyPlayed.privacyRead");
        // The write that carries the revision just read succeeds and moves the revision on.
        // Reusing that same old revision in a second write is therefore refused as a conflict.
        var enabled = await nova.PayloadAsync("recentlyPlayed.privacyWrite", new
        {
            schemaVersion = 1, enabled = true, expectedRevision = played["revision"]!.GetValue<long>(),
        });
        Assert.True(enabled["enabled"]!.GetValue<bool>());
        var stale = await nova.RequestAsync("recentlyPlayed.privacyWrite", new
        {
            schemaVersion = 1, enabled = false, expectedRevision = played["revision"]!.GetValue<long>(),
        });
        Assert.Equal("recentlyPlayed.revision_conflict", Code(stale));
    }

    [Fact]
    public async Task AFriendRequestAndAMessageFromTheOtherPlayerWakeTheRealtimeWait()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var nova = await Player.SignInAsync(stub);
        await using var vega = await Player.SignInAsync(stub);
        await nova.PayloadAsync("friends.read");
        await vega.PayloadAsync("friends.read");
        // The first wait with waitMs 0 returns a cursor at once. Each later call feeds back that
        // cursor's instance and version and waits up to 100 ms, for at most 50 tries, until the
        // mode reports realtime.
        var cursor = await vega.PayloadAsync("social.wait", new { schemaVersion = 1, waitMs = 0 });
        for (var tries = 0; Text(cursor["mode"]) != "realtime" && tries < 50; tries++)
            cursor = await vega.PayloadAsync("social.wait", new { schemaVersion = 1, instance = Text(cursor["instance"]),
                version = cursor["version"]!.GetValue<long>(), waitMs = 100 });
        Assert.Equal("realtime", Text(cursor["mode"]));

        // SendAsync leaves the wait pending without reading its reply. Nova's friend request then
        // wakes it with changed set and a version above the cursor's.
        var waiting = await vega.Host.SendAsync("social.wait", new { schemaVersion = 1, instance = Text(cursor["instance"]),
            version = cursor["version"]!.GetValue<long>() }, vega.Generation, vega.Context);
        await nova.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "add", targetRef = vega.Ref });
        var woken = await vega.ResponseAsync(waiting);
        Assert.True(woken["changed"]!.GetValue<bool>());
        Assert.True(woken["version"]!.GetValue<long>() > cursor["version"]!.GetValue<long>());

        await vega.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "accept", targetRef = nova.Ref });
        // Vega has not read its friends since, so the new conversation is unknown and asks for a full refresh.
        var settled = woken;
        // Each pass feeds back the previous instance and version and waits up to 300 ms. The loop
        // ends on the first reply with changed false, so the wait that follows starts from a
        // settled version and wakes only for Nova's next message.
        do settled = await vega.PayloadAsync("social.wait", new { schemaVersion = 1, instance = Text(settled["instance"]),
            version = settled["version"]!.GetValue<long>(), waitMs = 300 });
        while (settled["changed"]!.GetValue<bool>());
        waiting = await vega.Host.SendAsync("social.wait", new { schemaVersion = 1, instance = Text(settled["instance"]),
            version = settled["version"]!.GetValue<long>() }, vega.Generation, vega.Context);
        await nova.PayloadAsync("directMessages.send", new { schemaVersion = 1, targetRef = vega.Ref, text = "o7" });
        Assert.Null((await vega.ResponseAsync(waiting))["directMessageTargets"]);
        // After Vega reads its friends the conversation is known. The wait, asked with woken's
        // older cursor and waitMs 0, gives a current instance and version to wait on. The next
        // message then names Nova in directMessageTargets.
        await vega.PayloadAsync("friends.read");
        var before = await vega.PayloadAsync("social.wait", new { schemaVersion = 1, instance = Text(woken["instance"]),
            version = woken["version"]!.GetValue<long>(), waitMs = 0 });
        waiting = await vega.Host.SendAsync("social.wait", new { schemaVersion = 1, instance = Text(before["instance"]),
            version = before["version"]!.GetValue<long>() }, vega.Generation, vega.Context);
        await nova.PayloadAsync("directMessages.send", new { schemaVersion = 1, targetRef = vega.Ref, text = "o7" });
        var message = await vega.ResponseAsync(waiting);
        Assert.Equal([nova.Ref], message["directMessageTargets"]!.AsArray().Select(target => Text(target)!));
    }

    [Fact]
    public async Task AFriendSeesTheLiveActivityOnlyWhileItIsShared()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var nova = await Player.SignInAsync(stub);
        await using var vega = await Player.SignInAsync(stub);
        await VerifiedFriendsAsync(stub, nova, vega);

        // This reads the shared node of the first friend row in Vega's list, which is Nova's row,
        // since Nova is Vega's only friend.
        async Task<JsonNode?> SharedAsync() => (await vega.PayloadAsync("friends.read"))["friends"]![0]!["shared"];
        // Sharing is off until Nova chooses what friends see: a publication tick passes with nothing.
        await Task.Delay(TimeSpan.FromSeconds(6));
        Assert.Null(await SharedAsync());

        // Sharing field 1 is turned on through the web stub and Nova signs in again. Vega then
        // polls up to 30 times at 500 ms until the shared node appears.
        await stub.PostAsync(nova.Browser, "account/friend-sharing", new { fields = 1 });
        await nova.SignInAgainAsync();
        var shared = await SharedAsync();
        for (var tries = 0; shared is null && tries < 30; tries++)
        {
            await Task.Delay(500);
            shared = await SharedAsync();
        }
        Assert.Equal("appOnline", Text(shared?["presence"]));
        // Only presence is shared here, so the row has no ship.
        Assert.Null(shared!["ship"]);

        // Signed out, Nova shares nothing live; the row keeps the hour it was last online, today.
        await nova.PayloadAsync("account.logout");
        var offline = await SharedAsync();
        Assert.Null(offline?["presence"]);
        // lastOnlineDays of 0 places the last online time on the current day.
        Assert.Equal(0, offline?["lastOnlineDays"]?.GetValue<int>());
    }

    [Fact]
    public async Task AFriendSeesNothingLiveWhileThePlayerChoseToBeHiddenOnTheDevice()
    {
        await using var stub = await WebApiStub.StartAsync();
        var root = HostConnection.NewDataRoot();
        // The privacy file is written into the data root before Nova's host starts, so the host
        // starts with visibility hidden.
        File.WriteAllText(Path.Combine(root, "privacy.v1.json"), """{"schemaVersion":1,"revision":1,"visibility":"hidden"}""");
        await using var nova = await Player.SignInAsync(stub, root);
        await using var vega = await Player.SignInAsync(stub);
        await VerifiedFriendsAsync(stub, nova, vega);
        await stub.PostAsync(nova.Browser, "account/friend-sharing", new { fields = 1 });
        await nova.SignInAgainAsync();

        // Two publication ticks pass with the presence field shared and nothing reaches the friend.
        await Task.Delay(TimeSpan.FromSeconds(11));
        Assert.Null((await vega.PayloadAsync("friends.read"))["friends"]![0]!["shared"]);
    }

    /// <summary>
    /// Nova verifies the game handle Nova_Pilot and becomes Vega's friend.
    /// </summary>
    private static async Task VerifiedFriendsAsync(WebApiStub stub, Player nova, Player vega)
    {
        // The verification code from the host is saved into the handle's bio through the stub,
        // after "o7 ". Verification is then asked for the same handle. Both players read their
        // friends before Nova adds Vega and Vega accepts.
        var code = await nova.PayloadAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle = "Nova_Pilot" });
        await stub.SaveRsiBioAsync(nova.Browser, "Nova_Pilot", "o7 " + Text(code["code"]));
        await nova.PayloadAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle = "Nova_Pilot" });
        await nova.PayloadAsync("friends.read");
        await vega.PayloadAsync("friends.read");
        await nova.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "add", targetRef = vega.Ref });
        await vega.PayloadAsync("friends.execute", new { schemaVersion = 1, action = "accept", targetRef = nova.Ref });
    }

    [Fact]
    public async Task APlayerInvitedToARoomJoinsAndLeavesIt()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var nova = await Player.SignInAsync(stub);
        await using var vega = await Player.SignInAsync(stub);

        // Creating a room puts Nova in it and returns its id as currentRoomId. That id is then
        // used to invite Vega.
        var created = await nova.PayloadAsync("partyRooms.execute", new { schemaVersion = 1, action = "create", title = "Mining run", tags = new[] { "mining" } });
        var room = Text(created["currentRoomId"])!;
        await nova.PayloadAsync("partyRooms.execute", new { schemaVersion = 1, action = "invite", roomId = room, targetRef = vega.Ref });

        var invited = await vega.PayloadAsync("partyRooms.getDirectory");
        Assert.Equal(room, Text(invited["receivedInvitations"]![0]!["roomId"]));
        Assert.Equal("Mining run", Text(invited["receivedInvitations"]![0]!["roomTitle"]));
        // The invitation also reaches Vega as a card in the direct messages from Nova. The card
        // has the same invitationId and the room's title.
        var message = await vega.PayloadAsync("directMessages.read", new { schemaVersion = 1, targetRef = nova.Ref });
        var card = message["messages"]![0]!["invitation"]!;
        Assert.Equal(Text(invited["receivedInvitations"]![0]!["invitationId"]), Text(card["invitationId"]));
        Assert.Equal("Mining run", Text(card["title"]));
        var unknown = await vega.RequestAsync("partyRooms.execute", new { schemaVersion = 1, action = "join", roomId = "no-such-room" });
        Assert.Equal("partyRooms.room_not_found", Code(unknown));
        // Joining clears Vega's received invitations. The room lists its members with the creator
        // first and the joiner second.
        var joined = await vega.PayloadAsync("partyRooms.execute", new { schemaVersion = 1, action = "join", roomId = room });
        Assert.Equal(room, Text(joined["currentRoomId"]));
        Assert.Empty(joined["receivedInvitations"]!.AsArray());
        Assert.Equal([nova.Ref, vega.Ref], joined["rooms"]![0]!["memberRefs"]!.AsArray().Select(member => Text(member)!));

        // After Vega leaves, Nova's directory shows the room with Nova as its only member.
        await vega.PayloadAsync("partyRooms.execute", new { schemaVersion = 1, action = "leave", roomId = room });
        var left = await nova.PayloadAsync("partyRooms.getDirectory");
        Assert.Equal([nova.Ref], left["rooms"]![0]!["memberRefs"]!.AsArray().Select(member => Text(member)!));
    }
}
