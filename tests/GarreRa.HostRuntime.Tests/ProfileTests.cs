/*
 * Drives the host's profile, visibility, account safety, daily support, idea submission and
 * showcase requests end to end against a WebApiStub, with each test starting its own stub, browser
 * and HostConnection. SignInAsync is the shared entry point: it sends account.login, keeps the
 * returned accountContext, then waits for the account.changed event to learn the session
 * generation, and every later request carries that pair. The restart test reuses one data root and
 * browser across two host starts, while the other tests pass null as the root. Reply fields are
 * read through the Text, Code and EventAsync helpers imported from AccountTests.
 */
using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class ProfileTests
{
    /// <summary>A 1×1 PNG.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// The order matters: the login reply supplies the context, and only after that is the
    /// account.changed event awaited for the generation. The two values are returned together so
    /// the local Request functions in each test can close over them.
    /// </summary>
    private static async Task<(JsonNode Context, long Generation)> SignInAsync(HostConnection host)
    {
        var login = await host.RequestAsync("account.login");
        return (login["accountContext"]!, await EventAsync(host, "account.changed"));
    }

    /// <summary>
    /// Every module built here is visible; the caller sets width and slot. For example,
    /// Module("skilled-roles", 2, 0) is a two-span module in position 0.
    /// </summary>
    private static object Module(string id, int span, int position) => new { id, span, isVisible = true, position };

    /// <summary>
    /// Two hosts share one data root and one stub browser. The first host signs in and changes
    /// preferences, the personal page, the call sign, the avatar and the background, then clears
    /// its local cache. The second host must still read every change back while its display cache
    /// reports unavailable.
    /// </summary>
    [Fact]
    public async Task OwnProfileChangesAreKeptByThePlatformAcrossARestart()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // The host's hello must advertise account.profile.v1 before any profile request is
            // sent.
            Assert.Contains("account.profile.v1", host.Hello["payload"]!["capabilities"]!.AsArray().Select(Text));
            var (context, generation) = await SignInAsync(host);
            Task<JsonNode> Request(string name, object? payload = null) => host.RequestAsync(name, payload, generation, context);

            var self = await Request("profile.getSelf");
            // The last time zone in the host's own directory is used, so the patch always names an
            // id the host offers.
            var zone = Text(self["payload"]!["directory"]!["timeZones"]!.AsArray().Last()!["id"])!;
            Assert.Contains("profile.patchPreferences", self["payload"]!["directory"]!["actions"]!.AsArray().Select(Text));
            var patched = await Request("profile.patchPreferences", new { schemaVersion = 1, patch = new { locale = "en", timeZone = zone } });
            Assert.Equal("en", Text(patched["payload"]!["profile"]!["locale"]));
            // "xx" is not a known locale, so the patch is refused with profile.preference_invalid
            // and "en" stays in place.
            var unknownLocale = await Request("profile.patchPreferences", new { schemaVersion = 1, patch = new { locale = "xx" } });
            Assert.Equal("profile.preference_invalid", Code(unknownLocale));

            var page = await Request("personalProfile.getSelf");
            // The page revision is read before any write because personalProfile.updateSelf checks
            // expectedRevision.
            var revision = page["payload"]!["profile"]!["revision"]!.GetValue<long>();
            // Update captures revision, which is never reassigned. Every call therefore sends the
            // revision read above, and that is what makes the third update stale.
            object Update(params object[] modules) => new
            {
                schemaVersion = 1,
                patch = new { expectedRevision = revision, visibility = "friendsOnly", callSign = "Nova", avatarStyle = 1,
                    wallpaperId = "nebula", introduction = "Hauling between Area18 and Orison.", modules },
            };
            // "weather" is not an accepted module id, so the write is refused. The refused write
            // leaves the revision as it was, which is why the next call with the same
            // expectedRevision succeeds.
            var unknownModule = await Request("personalProfile.updateSelf", Update(Module("skilled-roles", 2, 0), Module("weather", 1, 1)));
            Assert.Equal("personalProfile.write_invalid", Code(unknownModule));
            var updated = await Request("personalProfile.updateSelf", Update(Module("skilled-roles", 2, 0), Module("hangar-summary", 1, 1)));
            // A successful update raises the revision by exactly one.
            Assert.Equal(revision + 1, updated["payload"]!["profile"]!["revision"]!.GetValue<long>());
            // This call still sends the old revision, which is now one behind the stored page, so
            // it gets personalProfile.revision_conflict.
            var stale = await Request("personalProfile.updateSelf", Update(Module("skilled-roles", 2, 0)));
            Assert.Equal("personalProfile.revision_conflict", Code(stale));

            // A 33-character call sign is refused with the personal profile's write error, while
            // the shorter "Nova Wing" below is accepted.
            var tooLong = await Request("account.updateCallSign", new { schemaVersion = 1, callSign = new string('N', 33) });
            Assert.Equal("personalProfile.write_invalid", Code(tooLong));
            await Request("account.updateCallSign", new { schemaVersion = 1, callSign = "Nova Wing" });
            // Each account change is followed by waiting for its event, so the next step runs only
            // after the host has announced the change.
            await EventAsync(host, "account.presentationChanged");
            // The avatar goes in as bare base64. The idea test below adds a data URI prefix to the
            // same image.
            await Request("account.updateAvatar", new { schemaVersion = 1, avatarImageData = Png });
            await EventAsync(host, "account.avatarChanged");
            var background = await Request("personalProfile.saveBackground", new { schemaVersion = 1, wallpaperId = "hangar-dusk" });
            Assert.Equal("hangar-dusk", Text(background["payload"]!["wallpaperId"]));

            // Before the restart the display data comes from the local cache. clearLocalCache
            // reports changed = true because that cache held an entry.
            var cached = await Request("profile.readDisplayCache");
            Assert.Equal("cache", Text(cached["payload"]!["source"]));
            var cleared = await Request("profile.clearLocalCache");
            Assert.True(cleared["payload"]!["changed"]!.GetValue<bool>());
        }
        // The same root and browser are reused, so the new host sees the same local files and the
        // same stub session.
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // No login happens here. account.getCurrent supplies the context, and account.changed
            // is still awaited for the generation.
            var current = await restarted.RequestAsync("account.getCurrent");
            var context = current["accountContext"]!;
            var generation = await EventAsync(restarted, "account.changed");
            Task<JsonNode> Request(string name, object? payload = null) => restarted.RequestAsync(name, payload, generation, context);

            var cache = await Request("profile.readDisplayCache");
            // The cache cleared before the restart stays unavailable, so the values asserted below
            // are not served from it.
            Assert.Equal("unavailable", Text(cache["payload"]!["source"]));
            var self = await Request("profile.getDisplayData");
            Assert.Equal("en", Text(self["payload"]!["profile"]!["locale"]));
            Assert.Equal("Nova Wing", Text(self["payload"]!["profile"]!["callSign"]));
            var page = (await Request("personalProfile.getSelf"))["payload"]!["profile"]!;
            Assert.Equal("friendsOnly", Text(page["visibility"]));
            Assert.Equal("hangar-dusk", Text(page["wallpaperId"]));
            // The module order is the one from the successful update; the stale single-module
            // update changed nothing.
            Assert.Equal(["skilled-roles", "hangar-summary"], page["content"]!["modules"]!.AsArray().Select(m => Text(m!["id"])));
            var visibility = await Request("personalProfile.readVisibility");
            Assert.Equal("friendsOnly", Text(visibility["payload"]!["visibility"]));
            var avatar = await Request("account.readAvatar");
            Assert.Equal(Png, Text(avatar["payload"]!["avatarImageData"]));
            var facts = await Request("personalProfile.readAccountFacts");
            Assert.Equal("en", Text(facts["payload"]!["facts"]!["language"]));
            // lastOnlineDay is null in the owner's own facts here, but the visitor test below
            // expects it to be present.
            Assert.Null(facts["payload"]!["facts"]!["lastOnlineDay"]);
        }
    }

    /// <summary>
    /// Owner and visitor each get their own browser and host, and both sign in. The visitor's
    /// requests all go through Visit with the visitor's own generation and context.
    /// </summary>
    [Fact]
    public async Task AnotherPlayerSeesTheProfileAsItsVisibilityAllows()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var ownerBrowser = stub.Browser();
        using var visitorBrowser = stub.Browser();
        await using var owner = await HostConnection.StartAsync(null, stub.Settings(ownerBrowser));
        await using var visitor = await HostConnection.StartAsync(null, stub.Settings(visitorBrowser));
        var (ownerContext, ownerGeneration) = await SignInAsync(owner);
        var (context, generation) = await SignInAsync(visitor);
        // The owner's subject is the user id the visitor asks about.
        var userId = Text(ownerContext["subject"])!;
        Task<JsonNode> Visit(string name, object payload) => visitor.RequestAsync(name, payload, generation, context);

        // While the profile is private, the visitor gets visitorRestricted, the visibility value
        // and a public header whose callsign starts with "Pilot ", but no profile body.
        await owner.RequestAsync("personalProfile.saveVisibility", new { schemaVersion = 1, visibility = "private" }, ownerGeneration, ownerContext);
        var restricted = await Visit("users.profile", new { schemaVersion = 1, userId });
        Assert.True(restricted["payload"]!["visitorRestricted"]!.GetValue<bool>());
        Assert.Equal("private", Text(restricted["payload"]!["visibility"]));
        Assert.StartsWith("Pilot ", Text(restricted["payload"]!["publicHeader"]!["callsign"]));
        Assert.Null(restricted["payload"]!["profile"]);

        // Making the profile public and setting a call sign and a Tokyo time zone prepares the
        // data that the community view is checked against.
        await owner.RequestAsync("personalProfile.saveVisibility", new { schemaVersion = 1, visibility = "public" }, ownerGeneration, ownerContext);
        await owner.RequestAsync("account.updateCallSign", new { schemaVersion = 1, callSign = "Nova" }, ownerGeneration, ownerContext);
        await owner.RequestAsync("profile.patchPreferences", new { schemaVersion = 1, patch = new { locale = "zh", timeZone = "Asia/Tokyo" } },
            ownerGeneration, ownerContext);
        // The community's code doubles as its id. The visitor joins it, and that membership is
        // what makes memberPersonalProfile readable.
        var community = await owner.RequestAsync("communities.create", new { schemaVersion = 1, name = "Nova Wing" }, ownerGeneration, ownerContext);
        var communityId = Text(community["payload"]!["code"]);
        await Visit("communities.execute", new { schemaVersion = 1, code = communityId, action = "join" });
        var seen = await Visit("communities.memberPersonalProfile", new { schemaVersion = 1, communityId, userId });
        Assert.False(seen["payload"]!["editable"]!.GetValue<bool>());
        Assert.Equal("Nova", Text(seen["payload"]!["profile"]!["identity"]!["callsign"]));
        Assert.NotNull(seen["payload"]!["accountFacts"]!["lastOnlineDay"]);
        // Asia/Tokyo is UTC+9 with no daylight saving, so the offset is always 9 × 60 = 540
        // minutes, both for the visitor and in the owner's own facts.
        Assert.Equal(540, seen["payload"]!["accountFacts"]!["utcOffsetMinutes"]!.GetValue<int>());
        var own = await owner.RequestAsync("personalProfile.readAccountFacts", null, ownerGeneration, ownerContext);
        Assert.Equal(540, own["payload"]!["facts"]!["utcOffsetMinutes"]!.GetValue<int>());
        var social = await Visit("users.social", new { schemaVersion = 1, userId });
        // Sharing a community does not make a social relation; users.social still reports "none".
        Assert.Equal("none", Text(social["payload"]!["relation"]));

        // An id that is unknown gives profile.visitor_unavailable, while an empty id fails request
        // validation with users.invalid_request.
        var unknown = await Visit("users.profile", new { schemaVersion = 1, userId = "999999" });
        Assert.Equal("profile.visitor_unavailable", Code(unknown));
        var invalid = await Visit("users.profile", new { schemaVersion = 1, userId = "" });
        Assert.Equal("users.invalid_request", Code(invalid));
    }

    /// <summary>
    /// Staff sanctions are posted straight to the stub for the signed-in member. The test then
    /// checks the inbox, the safety view, the appeal rules and marking notifications as read.
    /// </summary>
    [Fact]
    public async Task SanctionsReachTheInboxAndOneAppealIsTakenPerSanction()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInAsync(host);
        Task<JsonNode> Request(string name, object? payload = null) => host.RequestAsync(name, payload, generation, context);
        // The context subject holds the numeric member id the staff endpoint expects.
        var memberId = long.Parse(Text(context["subject"])!);
        await stub.PostAsync(browser, "staff/sanctions", new { memberId, type = "chatMute", summary = "Spam in fleet chat.", days = 3 });
        await stub.PostAsync(browser, "staff/sanctions", new { memberId, type = "tradeSuspension", summary = "Unpaid contract.", days = 7 });

        var inbox = await Request("notificationInbox.read");
        // Both sanctions arrive as unread inbox items.
        Assert.Equal(2, inbox["payload"]!["unreadCount"]!.GetValue<int>());
        var safety = await Request("accountSafety.read");
        var sanctions = safety["payload"]!["sanctions"]!.AsArray();
        Assert.Equal(2, sanctions.Count);
        // The restrictions come back in the order the sanctions were posted.
        Assert.Equal(["chatMute", "tradeSuspension"], safety["payload"]!["restrictions"]!.AsArray().Select(Text));
        var sanctionId = Text(sanctions[0]!["sanctionId"])!;

        var appealed = await Request("accountSafety.appeal", new { schemaVersion = 1, sanctionId, statement = "It was a shared link." });
        Assert.Equal("pending", Text(appealed["payload"]!["appeals"]![0]!["status"]));
        // A second appeal on a sanction that already has one is refused with
        // accountSafety.appeal_exists.
        var again = await Request("accountSafety.appeal", new { schemaVersion = 1, sanctionId, statement = "Please look again." });
        Assert.Equal("accountSafety.appeal_exists", Code(again));
        var unknown = await Request("accountSafety.appeal", new { schemaVersion = 1, sanctionId = "s-404", statement = "Not mine." });
        Assert.Equal("accountSafety.sanction_unknown", Code(unknown));
        // This sanction already has an appeal, yet the reply is invalid_request rather than
        // appeal_exists. A blank statement is therefore rejected before the duplicate check.
        var empty = await Request("accountSafety.appeal", new { schemaVersion = 1, sanctionId, statement = "  " });
        Assert.Equal("accountSafety.invalid_request", Code(empty));

        var items = (await Request("notificationInbox.read"))["payload"]!["items"]!.AsArray();
        // The newest item comes first, so the appeal receipt is listed ahead of the two sanctions.
        Assert.Equal(["appealReceived", "sanction", "sanction"], items.Select(item => Text(item!["kind"])));
        // Skip(1) marks only the two sanction items. The appeal receipt stays unread, which leaves
        // an unread count of 1.
        var marked = await Request("notificationInbox.markRead", new { schemaVersion = 1, ids = items.Skip(1).Select(item => Text(item!["id"])) });
        Assert.Equal(1, marked["payload"]!["unreadCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task DailySupportIsGrantedOnceADay()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInAsync(host);
        // These support requests carry no payload, so null is always sent.
        Task<JsonNode> Request(string name) => host.RequestAsync(name, null, generation, context);

        // All four calls run in order before any assertion: read, claim, claim again, read. The
        // read after the claims shows the claimed state has stuck.
        var before = await Request("account.supportRead");
        var claimed = await Request("account.supportClaim");
        var second = await Request("account.supportClaim");
        var after = await Request("account.supportRead");

        Assert.Equal("available", Text(before["payload"]!["state"]));
        Assert.Null(before["payload"]!["grant"]);
        Assert.Equal("claimed", Text(claimed["payload"]!["state"]));
        Assert.Equal("support.daily", Text(claimed["payload"]!["grant"]!["entitlement"]));
        Assert.Equal("support.already_claimed", Code(second));
        Assert.Equal("claimed", Text(after["payload"]!["state"]));
    }

    /// <summary>
    /// One submission id is sent three times with different content, then fresh ids are tried. The
    /// test shows that an identical resend counts as sent, while changed content under the same id
    /// is refused.
    /// </summary>
    [Fact]
    public async Task AchievementIdeasReachTheRelayOncePerSubmission()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInAsync(host);
        // The condition text is the same on every call, and imageData defaults to null so later
        // calls send no image.
        Task<JsonNode> Submit(string submissionId, string name, string? imageData = null) => host.RequestAsync("account.achievementIdeaSubmit",
            new { schemaVersion = 1, submissionId, name, condition = "Land at every Stanton city in one session.", imageData }, generation, context);
        // The "N" format gives 32 hex digits without hyphens.
        var first = Guid.NewGuid().ToString("N");

        var sent = await Submit(first, "City Hopper", "data:image/png;base64," + Png);
        // An exact repeat of the first submission is accepted again rather than rejected.
        var again = await Submit(first, "City Hopper", "data:image/png;base64," + Png);
        // The same id with a different name and no image is refused with ideas.invalid_request.
        var changed = await Submit(first, "Town Hopper");
        var other = await Submit(Guid.NewGuid().ToString("N"), "Night Owl");
        // A fresh id does not help when the name is 121 characters long; that request is refused.
        var tooLong = await Submit(Guid.NewGuid().ToString("N"), new string('a', 121));

        Assert.True(sent["payload"]!["sent"]!.GetValue<bool>());
        Assert.True(again["payload"]!["sent"]!.GetValue<bool>());
        Assert.Equal("ideas.invalid_request", Code(changed));
        Assert.True(other["payload"]!["sent"]!.GetValue<bool>());
        Assert.Equal("ideas.invalid_request", Code(tooLong));
    }

    /// <summary>
    /// Full presentation edits are sent at revision 0 from source version "editor-3". Only the
    /// number of showcase entries changes between the two calls.
    /// </summary>
    [Fact]
    public async Task APageEditKeepsToTheShowcasePolicy()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInAsync(host);
        Task<JsonNode> Request(string name, object? payload = null) => host.RequestAsync(name, payload, generation, context);
        // Every field of the presentation content is filled so that only achievementShowcase can
        // make a request invalid.
        object Edit(params string[] achievementShowcase) => new
        {
            schemaVersion = 1, expectedRevision = 0, sourceVersion = "editor-3", editedGroups = new[] { "layout", "showcase" },
            avatarStyle = 2, wallpaperId = "nebula",
            content = new
            {
                showOnlineTime = true, onlineTimeStart = "19:00", onlineTimeEnd = "23:00", activityRhythm = "evenings",
                introduction = "Explorer.", skilledRoles = new[] { "pilot" }, supportCapabilities = Array.Empty<string>(),
                participationInterests = Array.Empty<string>(), shipWishlist = Array.Empty<string>(), favoriteShipCodes = Array.Empty<string>(),
                modules = new[] { new { id = "achievements", span = 3, isVisible = true, order = 0, position = 0 } },
                availabilityTimeZoneId = (string?)null, availabilityWindows = (object?)null, achievementShowcase,
            },
        };

        // Ten showcase entries are refused. The refused edit leaves the revision untouched, so the
        // next edit at expectedRevision 0 still applies and lands on revision 1.
        var tooMany = await Request("personalProfile.updatePresentation", Edit([.. Enumerable.Range(1, 10).Select(i => "first-entry-" + i)]));
        var edited = await Request("personalProfile.updatePresentation", Edit("first-entry", "city-hopper"));

        Assert.Equal("personalProfile.write_invalid", Code(tooMany));
        var profile = edited["payload"]!["profile"]!;
        Assert.Equal(1, profile["revision"]!.GetValue<long>());
        // The origins map records "editor-3" under the showcase group, which was named in
        // editedGroups.
        Assert.Equal("editor-3", Text(profile["presentation"]!["origins"]!["showcase"]));
        // The showcase keeps the order in which its entries were sent.
        Assert.Equal(["first-entry", "city-hopper"], profile["content"]!["achievementShowcase"]!.AsArray().Select(Text));
    }
}
