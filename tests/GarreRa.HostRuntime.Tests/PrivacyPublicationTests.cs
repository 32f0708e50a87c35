/*
 * Covers presence publication in two ways. Two tests run real hosts against the web API stub and
 * watch the outcome through the stub's app-stats endpoint or the leader's
 * officialFleet.getRuntimeMembers. The other two drive PrivacyPublicationPair directly, with a
 * Relay that records each (lane, presence) send and can refuse the ordinary lane. There startTimer
 * is false, so sends happen only inside ApplyAsync, TickAsync or a visibility change. Visibility
 * is set by writing a JSON file named LocalPrivacyStore.FileName into a host's data root.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Privacy;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The presence visibility chosen on the device, and the two publication lanes: through the
/// started host, and on made inputs.
/// </summary>
public sealed class PrivacyPublicationTests
{
    /// <summary>
    /// One fixed owner and input serve every direct publication. Its InGame presence kind is what
    /// the relay records as "inGame".
    /// </summary>
    private static readonly BridgeAccountContext Owner = new("local", "platform", "nova");
    private static readonly PrivacyPublicationInput Input =
        new(Owner, 1, true, PlayerPresenceKind.InGame, Presence.GameLogSessionSnapshot.Empty);

    private sealed class Relay
    {
        internal List<(string Lane, string? Presence)> Sent { get; } = [];
        internal bool RefuseOrdinary { get; set; }

        /// <summary>
        /// The lane and presence are read from the JSON payload. A refused ordinary send throws
        /// before it is recorded, so Sent holds only accepted sends.
        /// </summary>
        internal Task SendAsync(PrivacyPublicationInput input, JsonElement payload, CancellationToken token)
        {
            var lane = payload.GetProperty("lane").GetString()!;
            if (RefuseOrdinary && lane == "ordinary") throw new AccountBridgeHostException("privacy_publication.forbidden");
            Sent.Add((lane, payload.GetProperty("presence").GetString()));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task TheHeartbeatDoesNotCountAPlayerHiddenOnTheDeviceOnline()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var http = new HttpClient();
        var root = HostConnection.NewDataRoot();
        // Hidden visibility is written before the host starts, so the first heartbeat already
        // carries it.
        File.WriteAllText(Path.Combine(root, LocalPrivacyStore.FileName), """{"schemaVersion":1,"revision":1,"visibility":"hidden"}""");
        await using var host = await HostConnection.StartAsync(root, stub.Settings);

        // The first heartbeat goes out 30 seconds after the start.
        JsonObject clients;
        // A 50 s deadline leaves room for the first heartbeat at 30 s. The stub is polled every
        // 500 ms until it lists any client.
        var deadline = DateTime.UtcNow.AddSeconds(50);
        do
        {
            await Task.Delay(500);
            clients = (await http.GetFromJsonAsync<JsonObject>(new Uri(stub.Address, "app-stats")))!;
        } while (clients.Count == 0 && DateTime.UtcNow < deadline);
        // Exactly one client must be known, and it must not be counted online.
        Assert.False(Assert.Single(clients).Value!["CountedOnline"]!.GetValue<bool>());
    }

    /// <summary>
    /// Vega_Editor's presence as the leader reads it, once it is <paramref name="expected"/> or
    /// after 20 seconds: the lanes publish every five seconds when the activity changed.
    /// </summary>
    private static async Task<string?> EditorSeenAsync(OfficialFleetTests.Fleet fleet, string expected)
    {
        // The last value seen is returned even when it never matched, so the caller's assertion
        // shows the actual presence.
        string? seen;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        do
        {
            var members = (await fleet.Lead.RequestAsync("officialFleet.getRuntimeMembers",
                new { schemaVersion = 2, sourceRef = fleet.SourceRef }))["payload"]!["members"]!.AsArray();
            seen = members.Single(m => m!["handle"]!.GetValue<string>() == "Vega_Editor")!["presence"]!.GetValue<string>();
            if (seen == expected) break;
            await Task.Delay(500);
        } while (DateTime.UtcNow < deadline);
        return seen;
    }

    [Fact]
    public async Task AFleetMemberSeesThePresenceAnotherMembersHostPublishesAndNothingWhileThatPlayerIsHidden()
    {
        await using var fleet = await OfficialFleetTests.FleetAsync();

        Assert.Equal("appOnline", await EditorSeenAsync(fleet, "appOnline"));
        // The visibility file is rewritten in the editor's data root while its host runs, at
        // revision 2 after the earlier 1; the leader must then see offline.
        File.WriteAllText(Path.Combine(fleet.Editor.Host.DataRoot, LocalPrivacyStore.FileName),
            """{"schemaVersion":1,"revision":2,"visibility":"hidden"}""");
        Assert.Equal("offline", await EditorSeenAsync(fleet, "offline"));
    }

    [Fact]
    public async Task AMemberWhoseAppQuitsWithoutSigningOutIsOfflineToItsFleetOnceItsHostStopped()
    {
        await using var fleet = await OfficialFleetTests.FleetAsync();
        Assert.Equal("appOnline", await EditorSeenAsync(fleet, "appOnline"));

        // The editor's front end goes away; its host stops (its device claim is still held).
        await fleet.Editor.DisposeAsync();
        // Checked once, without polling: offline must be visible as soon as the editor's host has
        // stopped.
        var members = (await fleet.Lead.RequestAsync("officialFleet.getRuntimeMembers",
            new { schemaVersion = 2, sourceRef = fleet.SourceRef }))["payload"]!["members"]!.AsArray();
        Assert.Equal("offline", members.Single(m => m!["handle"]!.GetValue<string>() == "Vega_Editor")!["presence"]!.GetValue<string>());
    }

    [Fact]
    public async Task BothLanesPublishTheActivityAndAnOrdinaryFailureNeverStopsTheOfficialLane()
    {
        var relay = new Relay();
        // The input supplier always returns the same Input, so every send reports inGame.
        using var pair = new PrivacyPublicationPair(new LocalPrivacyStore(HostConnection.NewDataRoot()), () => Input, relay.SendAsync,
            startTimer: false);

        // Applying publishes once on each lane. Order() sorts the tuples, so the order in which
        // the lanes send is not asserted.
        Assert.Equal("applied", (await pair.ApplyAsync(Owner, 1, 3, default)).State);
        Assert.Equal([("official", "inGame"), ("ordinary", "inGame")], relay.Sent.Order());

        relay.RefuseOrdinary = true;
        // Invalidate marks the activity as changed so the next tick publishes again.
        pair.Invalidate();
        await pair.TickAsync();
        Assert.Equal("privacy_publication.forbidden", pair.Status.ErrorCode);
        Assert.Equal("applied", pair.OfficialStatus.State);
        // Three sends: two from ApplyAsync plus the official one from the tick. The refused
        // ordinary send is not recorded, and its error stays on Status only.
        Assert.Equal(3, relay.Sent.Count);
    }

    [Fact]
    public async Task AnExplicitStopPausesBothLanesUntilTheChosenVisibilityShowsThePlayerAgain()
    {
        var relay = new Relay();
        // The lambdas passed below capture this variable, so each ChangeVisibilityAsync callback
        // changes what the pair reads next. resumes counts the explicit resumes consumed.
        var visibility = new PublicationVisibilitySnapshot(1, PlayerPresenceVisibilityMode.Online);
        var resumes = 0;
        using var pair = new PrivacyPublicationPair(new LocalPrivacyStore(HostConnection.NewDataRoot()), () => Input, relay.SendAsync,
            startTimer: false, visibilitySnapshot: () => visibility,
            consumeExplicitOnlineResume: (_, _) => { resumes++; return true; });
        await pair.ApplyAsync(Owner, 1, 3, default);

        // After an explicit stop, the pause is observable and a tick sends nothing on either lane.
        Assert.True(await pair.StopAsync(default, explicitRequest: true));
        Assert.Equal("paused", pair.Status.State);
        Assert.Throws<AccountBridgeHostException>(() => pair.RequireNoObservedPause(Input));
        relay.Sent.Clear();
        pair.Invalidate();
        await pair.TickAsync();
        Assert.Empty(relay.Sent);

        // Switching to Hidden neither resumes nor consumes the explicit resume, and publication
        // stays suspended.
        Assert.False(await pair.ChangeVisibilityAsync(Owner, 1, _ =>
        {
            visibility = new(2, PlayerPresenceVisibilityMode.Hidden);
            return Task.CompletedTask;
        }, default));
        Assert.True(pair.IsPublicationSuspended(Owner, 1));
        Assert.Equal(0, resumes);

        // Switching back to Online resumes both lanes and sends once on each; Sent was cleared
        // earlier, so the two entries are new.
        Assert.True(await pair.ChangeVisibilityAsync(Owner, 1, _ =>
        {
            visibility = new(3, PlayerPresenceVisibilityMode.Online);
            return Task.CompletedTask;
        }, default));
        // Both lanes resume on the one explicit resume the transition consumed.
        Assert.Equal(1, resumes);
        Assert.True(pair.IsPositivePublicationAllowed(Owner, 1));
        Assert.Equal([("official", "inGame"), ("ordinary", "inGame")], relay.Sent.Order());
    }
}
