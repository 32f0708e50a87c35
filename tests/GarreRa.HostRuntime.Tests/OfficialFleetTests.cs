/*
 * Integration tests for the official-fleet requests a host serves. Each test registers
 * organization GRA on a WebApiStub and signs in two members, each on its own host. It then drives
 * fleet, governance, announcement, rally and hangar requests through them. PilotAsync takes a
 * member from login through game-handle verification and keeps the account context and generation
 * that every later request carries. FleetAsync combines RegisterFleetAsync and PilotAsync and has
 * both members read their current fleet before any test starts. Governance calls pass an expected
 * revision that the tests raise by one after each accepted change, so the order of calls within a
 * test matters.
 */
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class OfficialFleetTests
{
    /// <summary>
    /// A member signed in on its own host (and browser) whose game handle is verified.
    /// </summary>
    internal sealed record Pilot(HostConnection Host, HttpClient Browser, JsonNode Context, long Generation) : IAsyncDisposable
    {
        /// <summary>
        /// Binds every request to the generation and account context captured at sign-in, so
        /// callers supply only the request name and payload.
        /// </summary>
        internal Task<JsonNode> RequestAsync(string name, object? payload = null) => Host.RequestAsync(name, payload, Generation, Context);

        public async ValueTask DisposeAsync()
        {
            // The host is stopped before the HttpClient it was started with, because its settings
            // were built from that browser in PilotAsync.
            await Host.DisposeAsync();
            Browser.Dispose();
        }
    }

    /// <summary>
    /// Signs a member in and proves their game handle. Login yields the account context and the
    /// account.changed event yields the generation. A code is then requested for the handle,
    /// written into that handle's RSI bio on the stub, and verified. When desktop parts are given,
    /// they go straight to HostConnection.StartAsync.
    /// </summary>
    internal static async Task<Pilot> PilotAsync(WebApiStub stub, string handle, DesktopParts? desktop = null)
    {
        var browser = stub.Browser();
        var host = await HostConnection.StartAsync(null, stub.Settings(browser), desktop);
        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        // The generation comes from the account.changed event that login raises, not from the
        // login reply, and each request after this carries it.
        var generation = await EventAsync(host, "account.changed");
        var issued = await host.RequestAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle }, generation, context);
        // The code is saved to the bio before verify is called, through the same browser the host
        // was started with.
        await stub.SaveRsiBioAsync(browser, handle, Text(issued["payload"]!["code"])!);
        await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle }, generation, context);
        // The returned pilot owns both the host and the browser and releases them in DisposeAsync.
        return new(host, browser, context, generation);
    }

    /// <summary>
    /// The organization GRA as the RSI site lists it: Nova_Lead at the top rank, Vega_Editor at
    /// rank 4 and Orion_Quiet, who does not use the app, at rank 5.
    /// </summary>
    internal static async Task RegisterFleetAsync(WebApiStub stub)
    {
        // This browser only posts the organization and is disposed when the method returns. Each
        // pilot gets its own browser from PilotAsync.
        using var site = stub.Browser();
        // The description is posted as HTML with an escaped ampersand, and the first test expects
        // it back as the plain text Escorts & rescue. Rank value 1 is the top rank, which is why
        // the lead later reports officialRankValue 1.
        await stub.PostAsync(site, "rsi/orgs", new
        {
            sid = "GRA", name = "Garrison Rangers", description = "<p>Escorts &amp; rescue</p>",
            members = new object[]
            {
                new { handle = "Nova_Lead", rankValue = 1, rankName = "Admiral" },
                new { handle = "Vega_Editor", rankValue = 4, rankName = "Officer" },
                new { handle = "Orion_Quiet", rankValue = 5, rankName = "Recruit" },
            },
        });
    }

    /// <summary>
    /// GRA on a started stand-in with its leader and its editor signed in, both known to the fleet
    /// service once each read its fleet.
    /// </summary>
    internal sealed record Fleet(WebApiStub Stub, Pilot Lead, Pilot Editor, string SourceRef) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Pilots are disposed in reverse order of creation, and both before the stub, so each
            // host shuts down while the stub it talks to is still running.
            await Editor.DisposeAsync();
            await Lead.DisposeAsync();
            await Stub.DisposeAsync();
        }
    }

    /// <summary>
    /// Starts the stub, registers GRA, then signs in the lead and the editor in that order. The
    /// lead's getCurrent reply supplies the sourceRef that scopes every later fleet request. The
    /// editor's getCurrent result is discarded, because only the read itself is needed.
    /// </summary>
    internal static async Task<Fleet> FleetAsync()
    {
        var stub = await WebApiStub.StartAsync();
        await RegisterFleetAsync(stub);
        var lead = await PilotAsync(stub, "Nova_Lead");
        var editor = await PilotAsync(stub, "Vega_Editor");
        var sourceRef = Text((await lead.RequestAsync("officialFleet.getCurrent"))["payload"]!["fleet"]!["sourceRef"])!;
        await editor.RequestAsync("officialFleet.getCurrent");
        return new(stub, lead, editor, sourceRef);
    }

    [Fact]
    public async Task MembersSeeTheirFleetItsRosterAndWhoIsOnline()
    {
        // await using disposes the pilots and the stub even when an assertion throws.
        await using var fleet = await FleetAsync();
        var (lead, editor) = (fleet.Lead, fleet.Editor);

        var current = (await lead.RequestAsync("officialFleet.getCurrent"))["payload"]!;
        Assert.Equal("member", Text(current["state"]));
        Assert.Equal("GRA", Text(current["fleet"]!["sid"]));
        Assert.Equal(1, current["fleet"]!["officialRankValue"]!.GetValue<int>());
        var sourceRef = Text(current["fleet"]!["sourceRef"])!;
        var identity = (await editor.RequestAsync("officialFleet.getIdentity"))["payload"]!;
        Assert.Equal("Officer", Text(identity["fleet"]!["officialRankName"]));
        // memberCount includes Orion_Quiet, who never signed in, so it matches the three members
        // posted to the site.
        Assert.Equal(3, identity["fleet"]!["profile"]!["memberCount"]!.GetValue<int>());
        Assert.Equal("Escorts & rescue", Text(identity["fleet"]!["profile"]!["rsiDescription"]));
        var profile = (await lead.RequestAsync("officialFleet.getPublicProfile", new { schemaVersion = 1, sourceRef, sid = "GRA" }))["payload"]!;
        Assert.Equal("available", Text(profile["profileRead"]!["state"]));

        // Without memberSource, only members who signed in with the app are listed: Nova_Lead and
        // Vega_Editor, not Orion_Quiet. The second entry is the caller, so it is flagged isSelf.
        var members = (await editor.RequestAsync("officialFleet.getMembers",
            new { schemaVersion = 1, sourceRef, search = "", page = 1, pageSize = 25 }))["payload"]!;
        Assert.Equal(["Nova_Lead", "Vega_Editor"], members["members"]!.AsArray().Select(m => Text(m!["handle"])));
        Assert.True(members["members"]![1]!["isSelf"]!.GetValue<bool>());
        // With memberSource publicRsiRoster the list comes from the site roster. The total is
        // therefore 3, and the third entry has Orion_Quiet's rank, Recruit.
        var roster = (await lead.RequestAsync("officialFleet.getMembers",
            new { schemaVersion = 1, sourceRef, search = "", page = 1, pageSize = 25, memberSource = "publicRsiRoster" }))["payload"]!;
        Assert.Equal(3, roster["total"]!.GetValue<int>());
        Assert.Equal("Recruit", Text(roster["members"]![2]!["rank"]));
        // Each member's host publishes its presence shortly after its identity check.
        JsonNode online;
        // Polls at most 41 times, 250 ms apart, which is about 10 seconds. It stops early once
        // every member reports appOnline. If the last read still shows another presence, the
        // assertion after the loop fails.
        for (var tries = 0; ; tries++)
        {
            online = (await lead.RequestAsync("officialFleet.getRuntimeMembers", new { schemaVersion = 2, sourceRef }))["payload"]!;
            if (tries == 40 || online["members"]!.AsArray().All(m => Text(m!["presence"]) == "appOnline")) break;
            await Task.Delay(250);
        }
        Assert.All(online["members"]!.AsArray(), m => Assert.Equal("appOnline", Text(m!["presence"])));

        // Passing the literal sourceRef officialFleet:1 instead of the issued one yields
        // official_fleet.context_changed instead of a member list.
        var otherFleet = await lead.RequestAsync("officialFleet.getMembers",
            new { schemaVersion = 1, sourceRef = "officialFleet:1", search = "", page = 1, pageSize = 25 });
        Assert.Equal("official_fleet.context_changed", Code(otherFleet));
    }


    [Fact]
    public async Task TheLeaderActivatesAndDelegatesAnnouncementsWhileAnEditorIsRefusedLeadersActions()
    {
        await using var fleet = await FleetAsync();
        var (lead, editor, sourceRef) = (fleet.Lead, fleet.Editor, fleet.SourceRef);

        // Before activation the lead is already reported as leader, but management stays denied
        // until governance is activated.
        var before = (await lead.RequestAsync("officialFleet.readGovernanceContext", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Equal("leader", Text(before["role"]));
        Assert.Equal("denied", Text(before["management"]!["outcome"]));
        // expectedRevision 0 is the revision before any change. The editor's attempt is refused
        // and leaves it at 0, so the lead's activation with the same value is accepted.
        var usurp = await editor.RequestAsync("officialFleet.governance.activate", new { schemaVersion = 1, sourceRef, expectedRevision = 0 });
        Assert.Equal("official_fleet.not_allowed", Code(usurp));
        var activated = (await lead.RequestAsync("officialFleet.governance.activate", new { schemaVersion = 1, sourceRef, expectedRevision = 0 }))["payload"]!;
        Assert.True(activated["activated"]!.GetValue<bool>());
        Assert.Equal("allowed", Text(activated["management"]!["outcome"]));

        var requestId = Guid.NewGuid().ToString("N");
        // policyRevision 1 is the revision left by the activation. Accepting this template moves
        // it to 2, as the receipt shows.
        var template = new
        {
            schemaVersion = 1, sourceRef, requestId, action = "create", roleKey = "announcer", policyRevision = 1,
            metadata = new { displayName = "Announcer", description = "Posts fleet news", color = "#3366ff", sortOrder = 1 },
            permissions = new[] { new { capability = "announcements.manage", canUse = true, canDelegate = false } },
        };
        var created = (await lead.RequestAsync("officialFleet.manageRoleTemplates", template))["payload"]!;
        Assert.Equal("accepted", Text(created["phase"]));
        Assert.Equal(2, created["receipt"]!["policyRevision"]!.GetValue<long>());
        // Resending the same template with the same requestId returns a reply deep-equal to the
        // first. The later assignRole still expects revision 2, so the repeat made no second
        // change.
        var repeated = (await lead.RequestAsync("officialFleet.manageRoleTemplates", template))["payload"]!;
        Assert.True(JsonNode.DeepEquals(created, repeated));
        var outcome = (await lead.RequestAsync("officialFleet.readRoleTemplateOutcome", new { schemaVersion = 1, sourceRef, requestId }))["payload"]!;
        Assert.Equal("accepted", Text(outcome["phase"]));

        var roles = (await lead.RequestAsync("officialFleet.readMemberRoles", new { schemaVersion = 1, sourceRef }))["payload"]!;
        // memberRef values come only from readMemberRoles. The handle is used just to pick out the
        // editor's entry.
        var editorRef = Text(roles["members"]!.AsArray().Single(m => Text(m!["handle"]) == "Vega_Editor")!["memberRef"])!;
        // Assigning the role moves the revision from 2 to 3, which the editor's rank-policy write
        // below passes.
        await lead.RequestAsync("officialFleet.assignRole", new { schemaVersion = 1, sourceRef, expectedRevision = 2, memberRef = editorRef, roleKey = "announcer" });
        // The editor's role is still reported as editor, while its announcements capability is
        // allowed with reason effectiveGrant because of the assigned role.
        var granted = (await editor.RequestAsync("officialFleet.readGovernanceContext", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Equal("editor", Text(granted["role"]));
        var announcements = granted["capabilities"]!.AsArray().Single(c => Text(c!["capability"]) == "announcements.manage")!["decision"]!;
        Assert.Equal("allowed", Text(announcements["outcome"]));
        Assert.Equal("effectiveGrant", Text(announcements["reason"]));

        // Rank policy stays a leader action. The editor is refused even with the current revision
        // 3, an announcements grant, and permissions for ranks 2 through 5.
        var rankPolicy = await editor.RequestAsync("officialFleet.writeRankPolicy", new
        {
            schemaVersion = 1, sourceRef, expectedRevision = 3,
            rankPermissions = new[] { 2, 3, 4, 5 }.Select(rank => new { rankValue = rank, announcements = true, rally = true, audit = true }),
        });
        Assert.Equal("official_fleet.not_allowed", Code(rankPolicy));
        var audit = (await lead.RequestAsync("officialFleet.readGovernanceAudit", new { schemaVersion = 1, sourceRef }))["payload"]!;
        // Only the three accepted changes appear, in order. The repeated template request and both
        // refusals add no entries.
        Assert.Equal(["activate", "role", "grant"], audit["entries"]!.AsArray().Select(e => Text(e!["action"])));
    }

    [Fact]
    public async Task AnAnnouncementTheLeaderPublishesReachesAWaitingMemberWhoMayNotPublishOne()
    {
        await using var fleet = await FleetAsync();
        var (lead, editor, sourceRef) = (fleet.Lead, fleet.Editor, fleet.SourceRef);
        // Activation leaves the policy revision at 1, which every manageAnnouncements call here
        // passes. timelineRevision 0 is the timeline before the first publish.
        await lead.RequestAsync("officialFleet.governance.activate", new { schemaVersion = 1, sourceRef, expectedRevision = 0 });

        // Without a grant, the editor's publish returns a payload in phase rejected with error
        // notAllowed, not the not_allowed code that other refused requests give.
        var refused = (await editor.RequestAsync("officialFleet.manageAnnouncements", new
        {
            schemaVersion = 1, sourceRef, requestId = Guid.NewGuid().ToString("N"), action = "publish", policyRevision = 1, timelineRevision = 0,
            title = "Not mine", content = "Editors do not publish without a grant.",
        }))["payload"]!;
        Assert.Equal("rejected", Text(refused["phase"]));
        Assert.Equal("notAllowed", Text(refused["error"]));
        // The first wait, after 0, returns the current sequence. The second wait, after that
        // sequence, is only sent and not awaited. Its correlation id is kept so its reply can be
        // picked out later.
        var seen = (await editor.RequestAsync("officialFleet.wait", new { schemaVersion = 1, sourceRef, after = 0 }))["payload"]!["sequence"]!.GetValue<long>();
        var waiting = await editor.Host.SendAsync("officialFleet.wait", new { schemaVersion = 1, sourceRef, after = seen }, editor.Generation, editor.Context);

        var editorView = (await lead.RequestAsync("officialFleet.readAnnouncementEditor", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.True(editorView["canManage"]!.GetValue<bool>());
        // Content one character over the editor's content limit is refused as invalid_request. The
        // real publish below can therefore still start from timelineRevision 0.
        var tooLong = await lead.RequestAsync("officialFleet.manageAnnouncements", new
        {
            schemaVersion = 1, sourceRef, requestId = Guid.NewGuid().ToString("N"), action = "publish", policyRevision = 1, timelineRevision = 0,
            title = "Briefing", content = new string('x', editorView["limits"]!["content"]!.GetValue<int>() + 1),
        });
        Assert.Equal("official_fleet.invalid_request", Code(tooLong));
        var requestId = Guid.NewGuid().ToString("N");
        var published = (await lead.RequestAsync("officialFleet.manageAnnouncements", new
        {
            schemaVersion = 1, sourceRef, requestId, action = "publish", policyRevision = 1, timelineRevision = 0,
            title = "Briefing", content = "Muster at Port Olisar, 20:00 UTC.",
        }))["payload"]!;
        Assert.Equal("accepted", Text(published["phase"]));
        // Read back by requestId, the outcome shows the publish moved the timeline revision from 0
        // to 1.
        var outcome = (await lead.RequestAsync("officialFleet.readAnnouncementOutcome", new { schemaVersion = 1, sourceRef, requestId }))["payload"]!;
        Assert.Equal(1, outcome["receipt"]!["timelineRevision"]!.GetValue<long>());

        JsonNode woken;
        // Reads host messages, discarding each one, until the reply correlated with the pending
        // wait arrives. Its changed flag then shows the publish ended the wait.
        while ((woken = await editor.Host.ReadAsync())["correlationId"]?.GetValue<string>() != waiting) { }
        Assert.True(woken["payload"]!["changed"]!.GetValue<bool>());
        var read = (await editor.RequestAsync("officialFleet.communication", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Equal("Muster at Port Olisar, 20:00 UTC.", Text(read["announcements"]![0]!["content"]));
        // The editor can read the published announcement, but canPublish for broadcasts is false
        // without a grant.
        Assert.False(read["broadcasts"]!["canPublish"]!.GetValue<bool>());

        var appearance = new { accentColor = "#ff8800", backgroundColor = "#000000", textColor = "#ffffff", durationSeconds = 8.0, repeatCount = 2, fontScale = 1.0 };
        // The editor's rally is refused and the lead's is accepted. The lead's rally then comes
        // first in the editor's broadcast list under the lead's callsign.
        var rally = await editor.RequestAsync("officialFleet.rally",
            new { schemaVersion = 1, sourceRef, message = "Form up", appearance, clientRequestId = Guid.NewGuid().ToString("N") });
        Assert.Equal("official_fleet.not_allowed", Code(rally));
        await lead.RequestAsync("officialFleet.rally", new { schemaVersion = 1, sourceRef, message = "Form up", appearance, clientRequestId = Guid.NewGuid().ToString("N") });
        var rallied = (await editor.RequestAsync("officialFleet.communication", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Equal("Nova_Lead", Text(rallied["broadcasts"]!["broadcasts"]![0]!["author"]!["callsign"]));
        // waitRuntimeActivity uses schemaVersion 2 like getRuntimeMembers. After 0 it reports
        // changed once the rally exists.
        var runtime = (await editor.RequestAsync("officialFleet.waitRuntimeActivity", new { schemaVersion = 2, sourceRef, after = 0 }))["payload"]!;
        Assert.True(runtime["changed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ALeadersSharedShipsAndTheirImagesAreSeenAndReportedByAnotherMember()
    {
        await using var fleet = await FleetAsync();
        var (lead, editor, sourceRef) = (fleet.Lead, fleet.Editor, fleet.SourceRef);
        // The image travels as a data URI built from a few raw bytes. The test checks only that
        // the same string comes back.
        var image = "data:image/png;base64," + Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);

        // Only the first ship carries imageData; the second is shared without an image.
        var saved = await lead.RequestAsync("officialFleet.saveHangarSharing", new
        {
            schemaVersion = 1, sourceRef, enabled = true,
            ships = new object[]
            {
                new { id = "ship-1", code = "AEGS_Gladius", displayName = "Blade Runner", addedAt = DateTimeOffset.UtcNow, imageData = image },
                new { id = "ship-2", code = "RSI_Aurora_MR", displayName = "Aurora MR", addedAt = DateTimeOffset.UtcNow },
            },
        });
        Assert.Equal("ok", Status(saved));
        // A save of 21 ships is refused as invalid_request. Because it is refused, the editor
        // stays off the sharers page, which then holds only the lead.
        var tooMany = await editor.RequestAsync("officialFleet.saveHangarSharing", new
        {
            schemaVersion = 1, sourceRef, enabled = true,
            ships = Enumerable.Range(1, 21).Select(i => new { id = "ship-" + i, code = "ANVL_Arrow", displayName = "Arrow " + i, addedAt = DateTimeOffset.UtcNow, imageData = image }),
        });
        Assert.Equal("official_fleet.invalid_request", Code(tooMany));

        var sharers = (await editor.RequestAsync("officialFleet.hangarSharingPage", new { schemaVersion = 1, sourceRef, page = 1, pageSize = 25 }))["payload"]!;
        var sharer = Assert.Single(sharers["members"]!.AsArray())!;
        Assert.Equal("Nova_Lead", Text(sharer["handle"]));
        // Ships are fetched per member by memberRef and come back in the order they were saved.
        // The first ship's imageMediaId is then used to fetch and to report its image.
        var ships = (await editor.RequestAsync("officialFleet.ships", new { schemaVersion = 1, sourceRef, memberRef = Text(sharer["memberRef"]) }))["payload"]!;
        Assert.Equal(["Blade Runner", "Aurora MR"], ships["ships"]!.AsArray().Select(s => Text(s!["ship"]!["displayName"])));
        var mediaId = Text(ships["ships"]![0]!["ship"]!["imageMediaId"])!;
        var shown = (await editor.RequestAsync("officialFleet.shipImage", new { schemaVersion = 1, sourceRef, imageMediaId = mediaId }))["payload"]!;
        Assert.Equal(image, Text(shown["imageData"]));

        // Reporting returns a reportId whose status reads pendingReview. The lead's own sharing is
        // left as saved, still enabled with both ships.
        var report = (await editor.RequestAsync("officialFleet.reportShipImage",
            new { schemaVersion = 1, sourceRef, imageMediaId = mediaId, reason = "Not a ship" }))["payload"]!;
        var status = (await editor.RequestAsync("officialFleet.shipImageReportStatus",
            new { schemaVersion = 1, sourceRef, reportId = Text(report["reportId"]) }))["payload"]!;
        Assert.Equal("pendingReview", Text(status["state"]));
        var own = (await lead.RequestAsync("officialFleet.hangarSharing", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.True(own["enabled"]!.GetValue<bool>());
        Assert.Equal(2, own["ships"]!.AsArray().Count);
    }

    [Fact]
    public async Task ADelegatedGrantEndsWithItsRoleAndTheLeaderManagesNoMoreOnceItRevokesItsActivation()
    {
        await using var fleet = await FleetAsync();
        var (lead, editor, sourceRef) = (fleet.Lead, fleet.Editor, fleet.SourceRef);
        // Giving the activation a requestId lets readGovernanceOutcome find it later. The outcome
        // still reports revision 1 after two further changes.
        var activation = Guid.NewGuid().ToString("N");
        await lead.RequestAsync("officialFleet.governance.activate", new { schemaVersion = 1, sourceRef, expectedRevision = 0, requestId = activation });
        // The same permission list creates the role and later disables it unchanged.
        var permissions = new[] { new { capability = "announcements.manage", canUse = true, canDelegate = false } };
        await lead.RequestAsync("officialFleet.manageRoleTemplates", new
        {
            schemaVersion = 1, sourceRef, requestId = Guid.NewGuid().ToString("N"), action = "create", roleKey = "announcer", policyRevision = 1,
            metadata = new { displayName = "Announcer", description = "", color = "#3366ff", sortOrder = 1 }, permissions,
        });
        var roles = (await lead.RequestAsync("officialFleet.readMemberRoles", new { schemaVersion = 1, sourceRef }))["payload"]!;
        var editorRef = Text(roles["members"]!.AsArray().Single(m => Text(m!["handle"]) == "Vega_Editor")!["memberRef"]);
        await lead.RequestAsync("officialFleet.assignRole", new { schemaVersion = 1, sourceRef, expectedRevision = 2, memberRef = editorRef, roleKey = "announcer" });
        var outcome = (await lead.RequestAsync("officialFleet.readGovernanceOutcome", new { schemaVersion = 1, sourceRef, requestId = activation }))["payload"]!;
        Assert.Equal(1, outcome["revision"]!.GetValue<long>());

        var assigned = (await editor.RequestAsync("officialFleet.readGovernanceContext", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Equal("allowed", Text(assigned["capabilities"]![0]!["decision"]!["outcome"]));
        // Disabling the role at revision 3 changes only its enabled flag. The editor's
        // announcements decision becomes denied, while the grant itself remains, as the grantId
        // read next shows.
        await lead.RequestAsync("officialFleet.updateRolePermissions",
            new { schemaVersion = 1, sourceRef, expectedRevision = 3, roleKey = "announcer", enabled = false, permissions });
        var disabled = (await editor.RequestAsync("officialFleet.readGovernanceContext", new { schemaVersion = 1, sourceRef }))["payload"]!;
        var decision = disabled["capabilities"]!.AsArray().Single(c => Text(c!["capability"]) == "announcements.manage")!["decision"]!;
        Assert.Equal("denied", Text(decision["outcome"]));
        roles = (await lead.RequestAsync("officialFleet.readMemberRoles", new { schemaVersion = 1, sourceRef }))["payload"]!;
        var grant = Text(roles["members"]!.AsArray().Single(m => Text(m!["memberRef"]) == editorRef)!["roles"]![0]!["grantId"]);
        // Revoking by grantId at revision 4 leaves the editor with an empty roles list.
        await lead.RequestAsync("officialFleet.revokeRole", new { schemaVersion = 1, sourceRef, expectedRevision = 4, grantId = grant });
        roles = (await lead.RequestAsync("officialFleet.readMemberRoles", new { schemaVersion = 1, sourceRef }))["payload"]!;
        Assert.Empty(roles["members"]!.AsArray().Single(m => Text(m!["memberRef"]) == editorRef)!["roles"]!.AsArray());

        // Revoking activation at revision 5 sets activated to false. The lead's rank-policy write
        // is then refused as not_allowed, even though it resends the policy just read and passes
        // revision 6.
        var revoked = (await lead.RequestAsync("officialFleet.governance.revokeActivation", new { schemaVersion = 1, sourceRef, expectedRevision = 5 }))["payload"]!;
        Assert.False(revoked["activated"]!.GetValue<bool>());
        var policy = (await lead.RequestAsync("officialFleet.readRankPolicy", new { schemaVersion = 1, sourceRef }))["payload"]!;
        var rankPolicy = await lead.RequestAsync("officialFleet.writeRankPolicy",
            new { schemaVersion = 1, sourceRef, expectedRevision = 6, rankPermissions = policy["rankPermissions"] });
        Assert.Equal("official_fleet.not_allowed", Code(rankPolicy));
    }

    [Fact]
    public async Task AMembersGrantHoldsWhenTheLeaderWidensItsRoleAndStaysWithinItsOwnCeiling()
    {
        await using var fleet = await FleetAsync();
        var (lead, editor, sourceRef) = (fleet.Lead, fleet.Editor, fleet.SourceRef);
        await lead.RequestAsync("officialFleet.governance.activate", new { schemaVersion = 1, sourceRef, expectedRevision = 0 });
        // rally.manage may be used but not delegated, and it is the role's only permission when
        // created.
        var rally = new { capability = "rally.manage", canUse = true, canDelegate = false };
        await lead.RequestAsync("officialFleet.manageRoleTemplates", new
        {
            schemaVersion = 1, sourceRef, requestId = Guid.NewGuid().ToString("N"), action = "create", roleKey = "signaller", policyRevision = 1,
            metadata = new { displayName = "Signaller", description = "", color = "#ff8800", sortOrder = 1 }, permissions = new[] { rally },
        });
        var roles = (await lead.RequestAsync("officialFleet.readMemberRoles", new { schemaVersion = 1, sourceRef }))["payload"]!;
        var editorRef = Text(roles["members"]!.AsArray().Single(m => Text(m!["handle"]) == "Vega_Editor")!["memberRef"]);
        await lead.RequestAsync("officialFleet.assignRole", new { schemaVersion = 1, sourceRef, expectedRevision = 2, memberRef = editorRef, roleKey = "signaller" });

        // Widening the role at revision 3 adds audit.view and is accepted. The editor's grant
        // still lets it rally, but its audit read is refused, so the added capability does not
        // reach this grant.
        var widened = await lead.RequestAsync("officialFleet.updateRolePermissions", new
        {
            schemaVersion = 1, sourceRef, expectedRevision = 3, roleKey = "signaller", enabled = true,
            permissions = new[] { rally, new { capability = "audit.view", canUse = true, canDelegate = false } },
        });
        Assert.Equal("ok", Status(widened));
        var appearance = new { accentColor = "#ff8800", backgroundColor = "#000000", textColor = "#ffffff", durationSeconds = 8.0, repeatCount = 2, fontScale = 1.0 };
        var rallied = await editor.RequestAsync("officialFleet.rally",
            new { schemaVersion = 1, sourceRef, message = "Form up", appearance, clientRequestId = Guid.NewGuid().ToString("N") });
        Assert.Equal("ok", Status(rallied));
        var audit = await editor.RequestAsync("officialFleet.readGovernanceAudit", new { schemaVersion = 1, sourceRef });
        Assert.Equal("official_fleet.not_allowed", Code(audit));
    }
}
