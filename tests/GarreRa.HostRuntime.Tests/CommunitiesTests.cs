/*
 * Each test signs players in against WebApiStub, each with a host of their own, and drives
 * communities requests through Player, which attaches that player's generation and account context
 * to every call. OkAsync asserts an ok status and unwraps the payload, while SendAsync is used
 * where an error is expected and its code is checked through Code. PngFile, KeepHangar and
 * CardSink build the inputs the host reads: logo files, a kept local hangar, and a desktop that
 * records cards. The tests cover creation, the directory and a restart, membership and roles,
 * invitations and ownership, chat and waits, hangar sharing, and notification policy.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Notifications;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// Communities between players signed in on the stand-in, each with a host of their own.
/// </summary>
public sealed class CommunitiesTests
{
    /// <summary>
    /// One player: a browser (so a member of its own on the stand-in) and a started, signed-in host.
    /// </summary>
    private sealed class Player(HttpClient browser, HostConnection host, JsonNode context, long generation) : IAsyncDisposable
    {
        internal HostConnection Host { get; } = host;
        /// <summary>
        /// Account context from the login reply; every request this player sends carries it, so the
        /// host acts for this account.
        /// </summary>
        internal JsonNode Context { get; } = context;
        /// <summary>
        /// Generation read from the account.changed event that follows login, so requests belong to
        /// the signed-in state.
        /// </summary>
        internal long Generation { get; } = generation;

        /// <summary>
        /// A missing payload becomes a bare schemaVersion 1 object, so reads that take no arguments
        /// still send a versioned payload.
        /// </summary>
        internal Task<JsonNode> SendAsync(string name, object? payload = null) =>
            Host.RequestAsync(name, payload ?? new { schemaVersion = 1 }, Generation, Context);

        internal async Task<JsonNode> OkAsync(string name, object? payload = null)
        {
            var reply = await SendAsync(name, payload);
            // The failure message holds the request name and the whole reply, so a failing step
            // shows which request failed and what error came back.
            Assert.True(Status(reply) == "ok", name + ": " + reply.ToJsonString());
            return reply["payload"]!;
        }

        public async ValueTask DisposeAsync()
        {
            // The host is disposed before the browser client its settings were built from.
            await Host.DisposeAsync();
            browser.Dispose();
        }
    }

    /// <summary>
    /// Each call makes a new browser client, so every player is a separate member on WebApiStub.
    /// root and desktop are passed on as given. The returned player's generation is the one
    /// announced after login, not the one the host started with.
    /// </summary>
    private static async Task<Player> SignInAsync(WebApiStub stub, string? root = null, IDesktopNotificationSink? desktop = null)
    {
        var browser = stub.Browser();
        var host = await HostConnection.StartAsync(root, stub.Settings(browser), new Host.DesktopParts { Notifications = desktop });
        var login = await host.RequestAsync("account.login");
        return new Player(browser, host, login["accountContext"]!, await EventAsync(host, "account.changed"));
    }

    /// <summary>
    /// A PNG of <paramref name="width"/> by <paramref name="height"/> transparent pixels written to a
    /// new file; only its header when <paramref name="headerOnly"/>.
    /// </summary>
    private static string PngFile(int width, int height, bool headerOnly = false)
    {
        using var png = new MemoryStream();
        // PNG signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR data is 13 bytes: big-endian width and height, then bit depth, colour type,
        // compression, filter and interlace; the last three stay 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 with colour type 6 gives four bytes per pixel with alpha; zero bytes
        // everywhere leave every pixel transparent.
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        // With headerOnly the file ends after IHDR with no IDAT or IEND, so a 5000 by 5000 image
        // can be described without writing its pixels.
        if (!headerOnly)
        {
            using var pixels = new MemoryStream();
            // Each scanline is one filter byte plus width*4 bytes: 64 by 48 gives (64*4+1)*48 =
            // 12336 zero bytes, all filter 0. The zlib wrapper is what IDAT expects, and leaveOpen
            // keeps pixels readable once the zlib stream has been disposed and flushed.
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
                zlib.Write(new byte[(width * 4 + 1) * height]);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", []);
        }
        // Each call gets its own temporary folder, so several logos in one test never overwrite
        // each other. The file is not deleted afterwards.
        var path = Path.Combine(Directory.CreateTempSubdirectory("garrera-logo-").FullName, "logo.png");
        File.WriteAllBytes(path, png.ToArray());
        return path;

        static void Chunk(Stream to, string type, byte[] data)
        {
            // 12 bytes cover the length, type and CRC fields, so IEND with no data is exactly 12
            // bytes.
            var bytes = new byte[12 + data.Length];
            BinaryPrimitives.WriteInt32BigEndian(bytes, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(bytes, 4);
            data.CopyTo(bytes, 8);
            // Bitwise CRC-32 with the standard reflected polynomial, starting from all ones and
            // inverted at the end. It runs over type and data only, so the length field is left
            // out of the span.
            uint crc = 0xffffffff;
            foreach (var value in bytes.AsSpan(4, 4 + data.Length))
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320);
            }
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8 + data.Length), ~crc);
            to.Write(bytes);
        }
    }

    [Fact]
    public async Task AnOwnerCreatesCommunitiesAnotherPlayerJoinsAndTheDirectoryStaysOfflineAcrossARestart()
    {
        await using var stub = await WebApiStub.StartAsync();
        // One data root shared by the first owner host and the restarted host, so the second host
        // reads what the first one stored.
        var root = HostConnection.NewDataRoot();
        // Declared outside the using block, so the mode revision outlives the first hosts and keys
        // the offline reads after the restart.
        long revision;
        await using (var owner = await SignInAsync(stub, root))
        await using (var pilot = await SignInAsync(stub))
        {
            var options = await owner.OkAsync("communities.creationOptions");
            Assert.Equal(0, options["owned"]!.GetValue<int>());
            // A header-only 5000 by 5000 logo is refused with logoInvalid.
            var oversized = await owner.SendAsync("communities.create", new { schemaVersion = 1, name = "Nova Wing",
                logo = new { path = PngFile(5000, 5000, headerOnly: true), x = 0, y = 0, size = 5000 } });
            Assert.Equal("communities.logoInvalid", Code(oversized));

            // The crop square x 16, y 8, size 32 lies inside the 64 by 48 image; the media read
            // below returns a 32 by 32 PNG, so the stored logo is the cropped square.
            var nova = await owner.OkAsync("communities.create", new { schemaVersion = 1, name = "Nova Wing", description = "Explorers",
                logo = new { path = PngFile(64, 48), x = 16, y = 8, size = 32 } });
            // With approval admission, a join becomes an application instead of a membership, as
            // the applied state below shows.
            var owls = await owner.OkAsync("communities.create", new { schemaVersion = 1, name = "Night Owls", admission = "approval" });
            Assert.Equal("owner", Text(nova["role"]));
            var code = Text(nova["code"])!;

            // The pilot belongs to no community yet but sees both of the owner's communities in
            // the directory.
            var directory = await pilot.OkAsync("communities.read");
            Assert.Empty(directory["communities"]!.AsArray());
            Assert.Equal(["Night Owls", "Nova Wing"], directory["directory"]!.AsArray().Select(row => Text(row!["name"])));
            Assert.Equal("joined", Text((await pilot.OkAsync("communities.execute", new { schemaVersion = 1, code, action = "join" }))["state"]));
            Assert.Equal("applied", Text((await pilot.OkAsync("communities.execute",
                new { schemaVersion = 1, code = Text(owls["code"]), action = "join" }))["state"]));
            var joined = (await pilot.OkAsync("communities.read"))["communities"]!.AsArray().Single()!;
            Assert.True(joined["hasLogo"]!.GetValue<bool>());
            // The media reply is a data URL. Cutting the prefix and decoding yields the PNG, whose
            // width and height sit at offsets 16 and 20: 8 signature bytes, then the 4-byte length
            // and 4-byte type of IHDR.
            var logo = Convert.FromBase64String(Text((await pilot.OkAsync("communities.media", new { schemaVersion = 1, code }))["logoImageData"])!
                ["data:image/png;base64,".Length..]);
            Assert.Equal((32, 32), (BinaryPrimitives.ReadInt32BigEndian(logo.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(logo.AsSpan(20))));
            // A plain member may read the profile but may not change it.
            Assert.Equal("communities.notAllowed", Code(await pilot.SendAsync("communities.saveProfile", new { schemaVersion = 1, code, description = "Mine" })));

            var workspace = await owner.OkAsync("communities.workspace", new { schemaVersion = 1, code });
            Assert.Equal(2, workspace["members"]!.AsArray().Count);
            // The owner's new description reaches the pilot through communities.profile, and the
            // saved reply still marks the profile editable for the owner.
            var saved = await owner.OkAsync("communities.saveProfile", new { schemaVersion = 1, code, description = "Explorers of Pyro" });
            Assert.Equal("Explorers of Pyro", Text((await pilot.OkAsync("communities.profile", new { schemaVersion = 1, code }))["description"]));
            Assert.True(saved["editable"]!.GetValue<bool>());

            // Nova Wing's log runs newest first: the profile change, the pilot's join, then
            // creation. The pilot's application to Night Owls is kept elsewhere because logs are
            // read per community.
            var logs = (await owner.OkAsync("communities.logs", new { schemaVersion = 1, code }))["entries"]!.AsArray();
            Assert.Equal(["profileChanged", "joined", "created"], logs.Select(entry => Text(entry!["action"])));
            // Deleting the newest entry leaves the other two.
            await owner.OkAsync("communities.deleteLog", new { schemaVersion = 1, code, logId = Text(logs[0]!["id"]) });
            Assert.Equal(2, (await owner.OkAsync("communities.logs", new { schemaVersion = 1, code }))["entries"]!.AsArray().Count);

            var owlsCode = Text(owls["code"]);
            // Nothing was ever sent in Night Owls, so the preview counts no messages.
            Assert.Equal(0, (await owner.OkAsync("communities.disbandPreview", new { schemaVersion = 1, code = owlsCode }))["messageCount"]!.GetValue<int>());
            // confirmName must match the full name; the prefix Night is refused.
            Assert.Equal("communities.confirmationMismatch",
                Code(await owner.SendAsync("communities.disband", new { schemaVersion = 1, code = owlsCode, confirmName = "Night" })));
            await owner.OkAsync("communities.disband", new { schemaVersion = 1, code = owlsCode, confirmName = "Night Owls" });
            Assert.Equal(["Nova Wing"], (await owner.OkAsync("communities.read"))["communities"]!.AsArray().Select(row => Text(row!["name"])));

            // Onboarding requests carry the generation but no account context.
            var read = await owner.Host.RequestAsync("onboarding.read", generation: owner.Generation);
            // The read payload is positional: index 0 is the state key that comes back as
            // expectedStateKey, and index 3 holds the source and evidence keys the mode checkpoint
            // needs.
            var facts = read["payload"]![3]!;
            await owner.Host.RequestAsync("onboarding.execute", new
            {
                schemaVersion = 1,
                expectedStateKey = read["payload"]![0]!.GetValue<string>(),
                checkpoint = new { step = "mode", mode = "local", sourceKey = Text(facts["sourceKey"]), evidenceKey = Text(facts["evidenceKey"]) },
                action = "applyMode",
            }, owner.Generation);
            // The mode revision read after local mode is applied; the offline requests below must
            // quote it.
            revision = (await owner.Host.RequestAsync("onboarding.mode.read", generation: owner.Generation))["payload"]!["revision"]!.GetValue<long>();
        }
        // The restarted host uses the same data root and a new browser, but nobody logs in. It
        // still answers the community list from what the first host stored.
        await using var restarted = await HostConnection.StartAsync(root, stub.Settings(stub.Browser()));
        // Night Owls was disbanded before local mode was applied, so a single guild is expected.
        var offline = await restarted.RequestAsync("onboarding.mode.communities", new { schemaVersion = 1, revision });
        var guild = offline["payload"]!["guilds"]!.AsArray().Single()!;
        Assert.Equal("Nova Wing", Text(guild["name"]));
        Assert.True(guild["hasLogo"]!.GetValue<bool>());
        // The guild id from the offline list addresses its stored logo.
        var media = await restarted.RequestAsync("onboarding.mode.communityMedia", new { schemaVersion = 1, revision, id = Text(guild["id"]) });
        Assert.Equal("image/png", Text(media["payload"]!["mimeType"]));
    }

    [Fact]
    public async Task MembersAreAdmittedInvitedGivenRolesRemovedAndOwnershipPassesOn()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var owner = await SignInAsync(stub);
        await using var pilot = await SignInAsync(stub);
        await using var guest = await SignInAsync(stub);
        // Approval admission, so the pilot's join below waits for the owner.
        var code = Text((await owner.OkAsync("communities.create", new { schemaVersion = 1, name = "Nova Wing", admission = "approval" }))["code"]);
        // A player's member id is the subject of their account context.
        string Id(Player player) => Text(player.Context["subject"])!;

        await pilot.OkAsync("communities.execute", new { schemaVersion = 1, code, action = "join" });
        // The pilot's join appears as the one applicant, keyed by that subject; approving it makes
        // them a member.
        var applicant = (await owner.OkAsync("communities.admissions", new { schemaVersion = 1, code }))["applicants"]!.AsArray().Single()!;
        Assert.Equal(Id(pilot), Text(applicant["memberId"]));
        await owner.OkAsync("communities.manageAdmissions", new { schemaVersion = 1, code, memberId = Id(pilot), decision = "approve" });
        Assert.Equal("member", Text((await pilot.OkAsync("communities.workspace", new { schemaVersion = 1, code }))["role"]));

        // A member without the role may not invite, and a role may carry only rights the catalog knows.
        Assert.Equal("communities.notAllowed", Code(await pilot.SendAsync("communities.sendInvite", new { schemaVersion = 1, code, memberId = Id(guest) })));
        var roles = await owner.OkAsync("communities.roles", new { schemaVersion = 1, code });
        // This revision guards role saves. An invalid save leaves it unchanged, since the next
        // save with the same revision succeeds; the save after that, still quoting it, is refused.
        var revision = roles["revision"]!.GetValue<long>();
        // fleet.launch is not a right the catalog knows, so the whole save fails with roleInvalid.
        Assert.Equal("communities.roleInvalid", Code(await owner.SendAsync("communities.saveRoles", new { schemaVersion = 1, code, revision,
            roles = new[] { new { key = "member", name = "Member", permissions = new[] { "fleet.launch" } } } })));
        // The officer role carries only organization.roles.manage, yet once the pilot holds it
        // they can send invites and remove a member below.
        await owner.OkAsync("communities.saveRoles", new { schemaVersion = 1, code, revision, roles = new[]
        {
            new { key = "officer", name = "Officer", permissions = new[] { "organization.roles.manage" } },
            new { key = "member", name = "Member", permissions = Array.Empty<string>() },
        } });
        // The successful save moved the revision on, so repeating the old one is refused with
        // refreshRequired.
        Assert.Equal("communities.refreshRequired", Code(await owner.SendAsync("communities.saveRoles", new { schemaVersion = 1, code, revision,
            roles = new[] { new { key = "member", name = "Member", permissions = Array.Empty<string>() } } })));
        Assert.Contains("officer", (await owner.OkAsync("communities.memberRole", new { schemaVersion = 1, code, memberId = Id(pilot) }))["assignable"]!
            .AsArray().Select(Text));
        await owner.OkAsync("communities.saveMemberRole", new { schemaVersion = 1, code, memberId = Id(pilot), roleKey = "officer" });

        // An invitation that has expired is refused until its sender renews it.
        var invite = Text((await pilot.OkAsync("communities.sendInvite", new { schemaVersion = 1, code, memberId = Id(guest), expiresInHours = 0 }))["inviteCode"]);
        Assert.Equal("expired", Text((await guest.OkAsync("communities.previewInvite", new { schemaVersion = 1, inviteCode = invite }))["state"]));
        Assert.Equal("communities.inviteExpired", Code(await guest.SendAsync("communities.acceptInvite", new { schemaVersion = 1, inviteCode = invite })));
        // Only the sender renews; after that the same invite code is pending again and the guest
        // can accept it.
        Assert.Equal("pending", Text((await pilot.OkAsync("communities.resumeInvite", new { schemaVersion = 1, inviteCode = invite }))["state"]));
        await guest.OkAsync("communities.acceptInvite", new { schemaVersion = 1, inviteCode = invite });
        // The pilot's outbox shows the invitation as accepted.
        Assert.Equal("accepted", Text((await pilot.OkAsync("communities.invitationOutbox", new { schemaVersion = 1, code }))["invitations"]![0]!["state"]));

        // Even as officer, the pilot cannot remove the owner.
        Assert.False((await pilot.OkAsync("communities.memberRemoval", new { schemaVersion = 1, code, memberId = Id(owner) }))["removable"]!.GetValue<bool>());
        await pilot.OkAsync("communities.removeMember", new { schemaVersion = 1, code, memberId = Id(guest) });
        // Once removed, the guest is refused the workspace with notMember.
        Assert.Equal("communities.notMember", Code(await guest.SendAsync("communities.workspace", new { schemaVersion = 1, code })));

        // The owner cannot simply leave while owning the community.
        Assert.Equal("communities.ownerMustTransfer", Code(await owner.SendAsync("communities.execute", new { schemaVersion = 1, code, action = "leave" })));
        Assert.Equal(Id(pilot), Text((await owner.OkAsync("communities.ownershipTransfer", new { schemaVersion = 1, code }))["candidates"]![0]!["memberId"]));
        await owner.OkAsync("communities.transferOwnership", new { schemaVersion = 1, code, memberId = Id(pilot) });
        Assert.Equal("owner", Text((await pilot.OkAsync("communities.workspace", new { schemaVersion = 1, code }))["role"]));
        // After the transfer the former owner is a successor candidate for the pilot.
        // leaveWithSuccessor hands ownership back and removes the pilot, so the original owner is
        // left alone with the owner role.
        Assert.Equal(Id(owner), Text((await pilot.OkAsync("communities.ownershipExit", new { schemaVersion = 1, code }))["candidates"]![0]!["memberId"]));
        await pilot.OkAsync("communities.leaveWithSuccessor", new { schemaVersion = 1, code, memberId = Id(owner) });
        var left = await owner.OkAsync("communities.workspace", new { schemaVersion = 1, code });
        Assert.Equal("owner", Text(left["role"]));
        Assert.Single(left["members"]!.AsArray());
    }

    /// <summary>
    /// Makes an open community with no admission value, so the pilot's join succeeds at once. The
    /// caller owns both players and must dispose them.
    /// </summary>
    private static async Task<(Player Owner, Player Pilot, string Code)> CommunityAsync(WebApiStub stub)
    {
        var owner = await SignInAsync(stub);
        var pilot = await SignInAsync(stub);
        var code = Text((await owner.OkAsync("communities.create", new { schemaVersion = 1, name = "Nova Wing" }))["code"])!;
        await pilot.OkAsync("communities.execute", new { schemaVersion = 1, code, action = "join" });
        return (owner, pilot, code);
    }

    [Fact]
    public async Task MembersChatReadAnnouncementsAndAMessageWakesTheRealtimeWait()
    {
        await using var stub = await WebApiStub.StartAsync();
        var (owner, pilot, code) = await CommunityAsync(stub);
        // A deconstructed tuple cannot be declared with await using, so discards take over
        // disposing the two players.
        await using var _ = owner;
        await using var __ = pilot;

        // The first wait, with no cursor and waitMs 0, returns at once. The loop then polls 100 ms
        // at a time, up to 50 times, until the host reports realtime mode, so the long wait below
        // relies on realtime delivery rather than its timeout.
        var cursor = await pilot.OkAsync("communities.wait", new { schemaVersion = 1, waitMs = 0 });
        for (var tries = 0; Text(cursor["mode"]) != "realtime" && tries < 50; tries++)
            cursor = await pilot.OkAsync("communities.wait", new { schemaVersion = 1, instance = Text(cursor["instance"]),
                version = cursor["version"]!.GetValue<long>(), waitMs = 100 });
        Assert.Equal("realtime", Text(cursor["mode"]));
        // Started without awaiting: a 20 second wait from the current cursor. The 15 second limit
        // below fails the test unless the messages wake it early.
        var wait = pilot.SendAsync("communities.wait", new { schemaVersion = 1, instance = Text(cursor["instance"]),
            version = cursor["version"]!.GetValue<long>(), waitMs = 20000 });
        // The pause lets the wait reach the host before the messages go out instead of racing
        // them.
        await Task.Delay(300);
        foreach (var text in new[] { "o7", "Jump at 20:00", "Bring fuel" })
            await owner.OkAsync("communities.sendChat", new { schemaVersion = 1, code, text });
        var woke = (await wait.WaitAsync(TimeSpan.FromSeconds(15)))["payload"]!;
        Assert.Equal("realtime", Text(woke["mode"]));
        Assert.True(woke["changed"]!.GetValue<bool>());
        Assert.True(woke["version"]!.GetValue<long>() > cursor["version"]!.GetValue<long>());
        // Text that is only whitespace is refused with messageInvalid.
        Assert.Equal("communities.messageInvalid", Code(await owner.SendAsync("communities.sendChat", new { schemaVersion = 1, code, text = " " })));

        // The pilot has read nothing, so all three messages are unread. conversations[0] is the
        // only community the pilot is in.
        Assert.Equal(3, (await pilot.OkAsync("communities.chat"))["conversations"]![0]!["unread"]!.GetValue<int>());
        // limit 2 returns the two newest messages, oldest first. hasOlder and oldestSequence mark
        // where the previous page starts.
        var newest = await pilot.OkAsync("communities.chatDetail", new { schemaVersion = 1, code, limit = 2 });
        Assert.Equal(["Jump at 20:00", "Bring fuel"], newest["messages"]!.AsArray().Select(m => Text(m!["text"])));
        Assert.True(newest["hasOlder"]!.GetValue<bool>());
        // Paging back from the oldest message shown leaves only the first message.
        var older = await pilot.OkAsync("communities.chatDetail", new { schemaVersion = 1, code, beforeSequence = newest["oldestSequence"]!.GetValue<long>() });
        Assert.Equal(["o7"], older["messages"]!.AsArray().Select(m => Text(m!["text"])));
        // Marking read up to the newest sequence brings the unread count back to 0.
        await pilot.OkAsync("communities.markChatRead", new { schemaVersion = 1, code, sequence = newest["latestSequence"]!.GetValue<long>() });
        Assert.Equal(0, (await pilot.OkAsync("communities.chat"))["conversations"]![0]!["unread"]!.GetValue<int>());

        Assert.Equal("communities.notAllowed", Code(await pilot.SendAsync("communities.manageAnnouncements",
            new { schemaVersion = 1, code, action = "create", title = "Mine", content = "" })));
        // A created announcement is a draft, and members see none until it is published.
        var draft = (await owner.OkAsync("communities.manageAnnouncements",
            new { schemaVersion = 1, code, action = "create", title = "Fleet week", content = "Muster at Lorville" }))["announcement"]!;
        Assert.Empty((await pilot.OkAsync("communities.announcements", new { schemaVersion = 1, code }))["announcements"]!.AsArray());
        var id = Text(draft["id"]);
        await owner.OkAsync("communities.manageAnnouncements", new { schemaVersion = 1, code, action = "publish", id, revision = draft["revision"]!.GetValue<int>() });
        // Publishing moved the revision on, so an update that still quotes the draft's revision is
        // refused and members keep the published title.
        Assert.Equal("communities.announcementsChanged", Code(await owner.SendAsync("communities.manageAnnouncements",
            new { schemaVersion = 1, code, action = "update", id, revision = draft["revision"]!.GetValue<int>(), title = "Fleet month" })));
        Assert.Equal("Fleet week", Text((await pilot.OkAsync("communities.announcements", new { schemaVersion = 1, code }))["announcements"]![0]!["title"]));
        Assert.Equal("Muster at Lorville",
            Text((await pilot.OkAsync("communities.announcementDetail", new { schemaVersion = 1, code, id }))["announcement"]!["content"]));
    }

    /// <summary>
    /// Keeps <paramref name="ships"/> as the hangar the player's device holds for the account, as
    /// its local hangar store writes it.
    /// </summary>
    private static void KeepHangar(Player player, params LocalHangarShip[] ships)
    {
        // Web defaults give camelCase property names, both in the file written and in the bytes
        // the integrity hash covers.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // The file name and OwnerHash are the uppercase hex SHA-256 of a JSON array of the store's
        // directory name and the account's environment, authority and subject. The host finds the
        // file for this signed-in account through that hash.
        var owner = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { LocalHangarStore.DirectoryName,
            Text(player.Context["environment"]), Text(player.Context["authority"]), Text(player.Context["subject"]) })));
        // SavedAt comes from ships[0], so at least one ship must be passed.
        var saved = new { SchemaVersion = 1, OwnerHash = owner, Revision = 1L, SavedAt = (DateTimeOffset?)ships[0].AddedAt, Partial = false,
            Ships = ships, FormerShips = (LocalHangarShip[]?)null, InventorySavedAt = (DateTimeOffset?)null };
        var file = JsonSerializer.SerializeToNode(saved, json)!;
        // Integrity is the hash of the same object serialised without it, then added as an extra
        // property; any field changed after hashing would leave it stale.
        file["integrity"] = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(saved, json)));
        // The file goes under the player's own host data root.
        var folder = Directory.CreateDirectory(Path.Combine(player.Host.DataRoot, LocalHangarStore.DirectoryName));
        File.WriteAllText(Path.Combine(folder.FullName, owner + ".json"), file.ToJsonString());
    }

    [Fact]
    public async Task AMemberSharesTheKeptHangarWhoseImagesOthersSeeAndReportOnce()
    {
        await using var stub = await WebApiStub.StartAsync();
        var (owner, pilot, code) = await CommunityAsync(stub);
        await using var _ = owner;
        await using var __ = pilot;
        // An 8 by 8 PNG as a data URL; only ship-1 carries it.
        var image = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(PngFile(8, 8)));
        var added = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // ship-1 carries the name Wanderer. ship-3 differs by a date in its ninth argument and is
        // left out of the shared list below.
        KeepHangar(pilot,
            new LocalHangarShip("ship-1", "pledge-1", "Cutlass Black", "Drake", "", added, image, null, null, false, "Wanderer", null),
            new LocalHangarShip("ship-2", "pledge-2", "Aurora MR", "RSI", "", added, null, null, null, false, null, null),
            new LocalHangarShip("ship-3", "pledge-3", "Mustang Alpha", "CNOU", "", added, null, null, added.AddDays(1), false, null, null));

        // Sharing starts off, and the owner sees no ships until the pilot turns it on for this
        // community.
        Assert.False((await pilot.OkAsync("communities.hangarSharing"))["communities"]![0]!["shared"]!.GetValue<bool>());
        Assert.Empty((await owner.OkAsync("communities.ships", new { schemaVersion = 1, code }))["ships"]!.AsArray());
        await pilot.OkAsync("communities.saveHangarSharing", new { schemaVersion = 1, code, shared = true });

        var ships = (await owner.OkAsync("communities.ships", new { schemaVersion = 1, code }))["ships"]!.AsArray();
        // ship-1 is listed as Wanderer and not by its model, and ship-3 is absent.
        Assert.Equal(["Wanderer", "Aurora MR"], ships.Select(ship => Text(ship!["name"])));
        var memberId = Text(ships[0]!["memberId"]);
        Assert.Equal(image, Text((await owner.OkAsync("communities.shipImage", new { schemaVersion = 1, code, memberId, shipId = "ship-1" }))["imageData"]));
        // ship-2 has no image, so asking for one gives notFound.
        Assert.Equal("communities.notFound", Code(await owner.SendAsync("communities.shipImage", new { schemaVersion = 1, code, memberId, shipId = "ship-2" })));
        await owner.OkAsync("communities.reportShipImage", new { schemaVersion = 1, code, memberId, shipId = "ship-1", reason = "offensive" });
        // The same member reporting the same image a second time is refused.
        Assert.Equal("communities.alreadyReported", Code(await owner.SendAsync("communities.reportShipImage",
            new { schemaVersion = 1, code, memberId, shipId = "ship-1", reason = "offensive" })));
        // The pilot owns ship-1, so reporting its image is refused.
        Assert.Equal("communities.notAllowed", Code(await pilot.SendAsync("communities.reportShipImage",
            new { schemaVersion = 1, code, memberId, shipId = "ship-1", reason = "mine" })));
    }

    /// <summary>
    /// The desktop: it keeps every card it is given.
    /// </summary>
    private sealed class CardSink : IDesktopNotificationSink
    {
        /// <summary>
        /// Unbounded, so TryWrite succeeds unless the channel is completed, and each card is
        /// reported presented. The test reads the cards with time limits.
        /// </summary>
        internal Channel<DesktopNotification> Cards { get; } = Channel.CreateUnbounded<DesktopNotification>();

        public ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult(Cards.Writer.TryWrite(notification));
    }

    [Fact]
    public async Task NewAnnouncementsAndMessagesBecomeDesktopCardsExceptDuringQuietHoursOrDoNotDisturb()
    {
        await using var stub = await WebApiStub.StartAsync();
        await using var owner = await SignInAsync(stub);
        var desktop = new CardSink();
        // Taken before the pilot signs in; the pause below is measured from this moment.
        var started = DateTime.UtcNow;
        await using var pilot = await SignInAsync(stub, desktop: desktop);
        var codes = new List<string>();
        foreach (var name in new[] { "Nova Wing", "Quiet Hall", "Silent Deck" })
        {
            codes.Add(Text((await owner.OkAsync("communities.create", new { schemaVersion = 1, name }))["code"])!);
            await pilot.OkAsync("communities.execute", new { schemaVersion = 1, code = codes[^1], action = "join" });
        }
        // Local minutes since midnight. Quiet hours for the second community start at
        // (minute+1380)%1440, an hour ago, and end at (minute+60)%1440, an hour ahead: at 12:30,
        // minute 750, they run from 690 to 810.
        var minute = (int)DateTimeOffset.Now.TimeOfDay.TotalMinutes;
        var policy = await pilot.OkAsync("notificationPolicy.get");
        await pilot.OkAsync("notificationPolicy.update", new
        {
            schemaVersion = 1,
            revision = policy["revision"]!.GetValue<long>(),
            operationId = "quiet-1",
            rows = new object[]
            {
                new { sourceRef = "community:" + codes[1], mode = "normal",
                    quietHours = new { enabled = true, startMinute = (minute + 1380) % 1440, endMinute = (minute + 60) % 1440, clock = "local" } },
                new { sourceRef = "community:" + codes[2], mode = "doNotDisturb" },
            },
        });

        // The first read of the feed, five seconds after the start, only sets what was seen.
        await Task.Delay(started + TimeSpan.FromSeconds(8) - DateTime.UtcNow);
        // Each community gets one announcement, created and then published.
        foreach (var code in codes)
        {
            var draft = (await owner.OkAsync("communities.manageAnnouncements",
                new { schemaVersion = 1, code, action = "create", title = "Fleet week", content = "Muster at Lorville" }))["announcement"]!;
            await owner.OkAsync("communities.manageAnnouncements", new { schemaVersion = 1, code, action = "publish", id = Text(draft["id"]) });
        }

        // Only Nova Wing's announcement becomes a card; the other two fall under quiet hours or do
        // not disturb. The 3 second pause then checks that no other card follows.
        var card = await desktop.Cards.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(40));
        Assert.Equal("Nova Wing", card.Title);
        Assert.True(card.Community!.Announcement);
        // The card carries the pilot's generation, the one set by sign-in.
        Assert.Equal(pilot.Generation, card.Generation);
        await Task.Delay(3000);
        Assert.False(desktop.Cards.Reader.TryRead(out _));

        // A chat message is a card too, under the same policy.
        await owner.OkAsync("communities.sendChat", new { schemaVersion = 1, code = codes[2], text = "Anyone awake?" });
        await owner.OkAsync("communities.sendChat", new { schemaVersion = 1, code = codes[0], text = "Jump at 20:00" });
        var chat = await desktop.Cards.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(40));
        Assert.Equal("Nova Wing", chat.Title);
        Assert.False(chat.Community!.Announcement);
        await Task.Delay(3000);
        Assert.False(desktop.Cards.Reader.TryRead(out _));
    }
}
