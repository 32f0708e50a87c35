/*
 * Exercises the host's achievements API end to end. Each test starts a WebApiStub and one or two
 * HostConnection processes over a data root, signs in with account.login, and waits for the
 * account.changed event to learn the generation. Achievements requests then carry that generation
 * and the account context. Two tests switch to local mode and restart the host on the same root,
 * then read what was kept through onboarding.mode requests keyed by the mode revision. Contract
 * runs and location lines are fed in directly, and a Cards sink captures celebrations so the tests
 * can count what was shown.
 */
using System.Text.Json.Nodes;
using GarreRa.Core.Achievements;
using GarreRa.Core.Events;
using GarreRa.HostRuntime.Achievements;
using GarreRa.NativeBridge;
using static GarreRa.HostRuntime.Tests.AccountTests;
using static GarreRa.HostRuntime.Tests.OfflineModeTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The signed-in account's achievements, read from the relay's achievement service of the
/// stand-in, and what the device keeps of them.
/// </summary>
public sealed class AchievementsTests
{
    /// <summary>
    /// Reads an empty collection and shows that two reads are refused: one with an extra field and
    /// one with an older generation. After switching to local mode, a restarted host returns the
    /// collection from the device along with when it was cached.
    /// </summary>
    [Fact]
    public async Task TheCollectionIsReadAndKeptForOfflineUseAcrossARestart()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        // Declared outside the first host's scope so the restarted host can name the mode revision
        // the collection was saved under.
        long revision;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // The hello message lists the host's capabilities, and achievements.v1 must be among
            // them before any achievements request is sent.
            Assert.Contains("achievements.v1", host.Hello["payload"]!["capabilities"]!.AsArray().Select(c => Text(c)));
            var login = await host.RequestAsync("account.login");
            var context = login["accountContext"]!;
            // The generation comes from the account.changed event, not from the login reply, and
            // every achievements request below is checked against it.
            var generation = await EventAsync(host, "account.changed");

            var read = await host.RequestAsync("achievements.read", generation: generation, accountContext: context);
            // Same request with an unknown all field, which is expected to be refused as invalid
            // rather than ignored.
            var extra = await host.RequestAsync("achievements.read", new { schemaVersion = 1, all = true }, generation, context);
            // An older generation, such as 5 when the event gave 6, stands for a stale account
            // view, and the host answers it with account_changed.
            var stale = await host.RequestAsync("achievements.read", generation: generation - 1, accountContext: context);

            Assert.Equal("ok", Status(read));
            Assert.Empty(read["payload"]!["earnedAt"]!.AsObject());
            Assert.False(read["payload"]!["refreshFailed"]!.GetValue<bool>());
            Assert.Equal("achievements.invalid_request", Code(extra));
            Assert.Equal("achievements.account_changed", Code(stale));

            // Switching to local mode is what makes the host keep the collection for offline use,
            // and the revision read next identifies that saved state.
            Assert.Equal("ok", Status(await ExecuteAsync(host, generation, "applyMode", "mode", "local")));
            revision = (await host.RequestAsync("onboarding.mode.read", generation: generation))["payload"]!["revision"]!.GetValue<long>();
        }
        // Uses the same data root, so the restarted host sees what the first one wrote.
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // Asked by revision without signing in again; the payload must still carry the empty
            // earnedAt map and a cachedAt stamp.
            var kept = await restarted.RequestAsync("onboarding.mode.achievements", new { schemaVersion = 1, revision });

            Assert.Equal("ok", Status(kept));
            Assert.Empty(kept["payload"]!["earnedAt"]!.AsObject());
            Assert.NotNull(kept["payload"]!["cachedAt"]);
        }
    }

    /// <summary>
    /// Signs in and verifies the game handle <paramref name="handle"/>; returns the account context
    /// and its generation.
    /// </summary>
    internal static async Task<(JsonNode Context, long Generation)> SignInVerifiedAsync(HostConnection host, WebApiStub stub,
        HttpClient browser, string handle)
    {
        var context = (await host.RequestAsync("account.login"))["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        // requestCode returns a code that must appear on the handle's bio, so SaveRsiBioAsync
        // posts it to WebApiStub before verify is called.
        var issued = await host.RequestAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle }, generation, context);
        await stub.SaveRsiBioAsync(browser, handle, Text(issued["payload"]!["code"])!);
        // The verify reply is not inspected, so the context and generation are returned whatever
        // its outcome.
        await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle }, generation, context);
        return (context, generation);
    }

    /// <summary>
    /// Reads the collection until it holds <paramref name="id"/> and its rarity; a read answers
    /// from what was published and refreshes both in the background.
    /// </summary>
    internal static async Task<JsonNode> ReadUntilAsync(HostConnection host, long generation, JsonNode context, string id)
    {
        // The loop header has no bound; the exit is in the body.
        for (var attempt = 0; ; attempt++)
        {
            var read = await host.RequestAsync("achievements.read", generation: generation, accountContext: context);
            // Since && binds tighter than ||, this returns once id is in earnedAt and a rarity
            // block exists, or on attempt 40 whatever the read holds. A test therefore waits at
            // most about 40 × 250 ms = 10 s before its asserts report what is missing.
            if (read["payload"]?["earnedAt"]?[id] is not null && read["payload"]?["rarity"] is not null || attempt == 40) return read;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// A completed, owned run of the TSG station strike without a death, as the contract tracker
    /// records it from the game's contract events into the account's contract store.
    /// </summary>
    private static void RecordStrike(string root, JsonNode context, string handle, DateTimeOffset accepted)
    {
        // The contract store is keyed by the account's environment, authority and subject, copied
        // from the login context so the host later reads these records as this account's.
        var owner = new BridgeAccountContext(Text(context["environment"])!, Text(context["authority"])!, Text(context["subject"])!);
        // A fresh mission id per call keeps each recorded run distinct.
        var mission = Guid.NewGuid().ToString("D");
        // Builds each event at a fixed offset from accepted, all under the same mission and the
        // TSG policy and definition; the objective flag is set only when an objective is given.
        FleetEvent Event(FleetEventType type, TimeSpan after, string? objective = null, string? state = null, string? text = null) =>
            new(type, accepted + after, new ContractLogEvidence(mission, objective, ContractAchievementPolicy.Tsg,
                ContractAchievementPolicy.TsgDefinition, state, objective is not null, text));
        var tracker = new ContractRunTracker(new ContractAchievementStore(root));
        // The handle is passed hashed, each event is paired with true, the callback returns true
        // and ownershipCovered is set, and Observe must report that it recorded the run.
        Assert.True(tracker.Observe(owner, FirstEntryObservation.HashHandle(handle),
        [
            (Event(FleetEventType.ContractOffer, TimeSpan.Zero, "travel", text: "Go to QV Mining Station"), true),
            (Event(FleetEventType.ContractAccepted, TimeSpan.FromSeconds(1)), true),
            (Event(FleetEventType.ContractObjectiveChanged, TimeSpan.FromMinutes(8), "travel", "COMPLETED"), true),
            (Event(FleetEventType.ContractStateChanged, TimeSpan.FromMinutes(12), state: "COMPLETED"), true),
        ], () => true, ownershipCovered: true));
    }

    /// <summary>
    /// A run recorded while no host runs becomes achievements on the next start, and the
    /// leaderboard shows the player only after opting in.
    /// </summary>
    [Fact]
    public async Task TheBoardShowsAPlayerOnlyAfterConsent()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        JsonNode context;
        // The first host only signs in and verifies the handle, then exits before the run is
        // written to its data root.
        await using (var first = await HostConnection.StartAsync(root, stub.Settings(browser)))
            context = (await SignInVerifiedAsync(first, stub, browser, "Nova_Pilot")).Context;
        // Recorded while no host runs, as the tracker of the last session left it.
        RecordStrike(root, context, "Nova_Pilot", DateTimeOffset.UtcNow.AddMinutes(-30));
        // The second host resumes the stored account through account.getCurrent, and the
        // generation is again taken from the event.
        await using var host = await HostConnection.StartAsync(root, stub.Settings(browser));
        await host.RequestAsync("account.getCurrent");
        var generation = await EventAsync(host, "account.changed");

        var read = await ReadUntilAsync(host, generation, context, "contract-tsg-complete");
        var undecided = await host.RequestAsync("achievements.leaderboard.consent.read", generation: generation, accountContext: context);
        var hidden = await host.RequestAsync("achievements.leaderboard.read", generation: generation, accountContext: context);
        // Has no optIn field, so it is expected to be refused as invalid; consent cannot be
        // written without an explicit choice.
        var noChoice = await host.RequestAsync("achievements.leaderboard.consent.write", generation: generation, accountContext: context);
        var consent = await host.RequestAsync("achievements.leaderboard.consent.write", new { schemaVersion = 1, optIn = true },
            generation, context);
        var board = await host.RequestAsync("achievements.leaderboard.read", generation: generation, accountContext: context);

        // One completed deathless run earns four achievements at once.
        Assert.Equal(["contract-first", "contract-tsg-complete", "contract-tsg-deathless", "contract-tsg-lead"],
            read["payload"]!["earnedAt"]!.AsObject().Select(p => p.Key).Order());
        Assert.Equal("undecided", Text(undecided["payload"]!["consent"]!["state"]));
        Assert.Empty(hidden["payload"]!["leaderboard"]!["entries"]!.AsArray());
        Assert.Null(hidden["payload"]!["leaderboard"]!["me"]!["rank"]);
        // bestMs is the time from acceptance at +1 s to completion at +12 min: 720,000 − 1,000 =
        // 719,000 ms, reported for the player even while undecided and unranked.
        Assert.Equal(719_000, hidden["payload"]!["leaderboard"]!["me"]!["bestMs"]!.GetValue<long>());
        Assert.Equal("achievements.invalid_request", Code(noChoice));
        Assert.True(consent["payload"]!["consent"]!["optedIn"]!.GetValue<bool>());
        // After opting in, the board lists the player's handle and ranks them first.
        var entry = board["payload"]!["leaderboard"]!["entries"]![0]!;
        Assert.Equal("Nova_Pilot", Text(entry["handle"]));
        Assert.Equal(1, board["payload"]!["leaderboard"]!["me"]!["rank"]!.GetValue<int>());
    }

    /// <summary>
    /// Captures celebrations instead of showing them. Submit locks Shown around the add, so calls
    /// from other threads cannot corrupt the list, and Clear leaves Shown as it is, so every
    /// submitted card stays counted.
    /// </summary>
    private sealed class Cards : IAchievementCelebrationSink
    {
        internal List<AchievementCelebration> Shown { get; } = [];
        public void Submit(AchievementCelebration notice) { lock (Shown) Shown.Add(notice); }
        public void Clear() { }
    }

    /// <summary>
    /// Forms a game log line: a UTC timestamp with milliseconds, a marker, a fixed player and a
    /// location code.
    /// </summary>
    private static string Location(DateTimeOffset at, string marker, string code) =>
        $"<{at:yyyy-MM-ddTHH:mm:ss.fff}Z> [Notice] <{marker}> Player[Nova_Pilot] Location[{code}]";

    /// <summary>
    /// Off Windows no game log is selected, so the rows the running game's log would give are
    /// appended to the start's journal through its own API.
    /// </summary>
    [Fact]
    public async Task ArrivalsInTheJournalAreAwardedOnceEach()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var cards = new Cards();
        // Assigned by the composition callback passed to StartAsync, before any line is observed.
        Support.LocalGameEventJournal journal = null!;
        // A null data root is passed, and the last argument hands out the composition so the test
        // can reach its journal.
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser), new Host.DesktopParts { Celebrations = cards }, composition => journal = composition.Journal);
        var (context, generation) = await SignInVerifiedAsync(host, stub, browser, "Nova_Pilot");
        // Timestamps start ten minutes back and step one minute per line.
        var at = DateTimeOffset.UtcNow.AddMinutes(-10);
        var lorville = Location(at, "RequestLocationInventory", "Stanton1_Lorville_Hospital");

        // Both location markers are fed: RequestLocationInventory and PLAYER_LOCATION.
        journal.ObserveLine(lorville);
        journal.ObserveLine(Location(at.AddMinutes(1), "PLAYER_LOCATION", "Stanton3_Area18_Plaza"));
        journal.ObserveLine(Location(at.AddMinutes(2), "RequestLocationInventory", "Stanton1_Lorville_Hospital"));
        journal.ObserveLine(Location(at.AddMinutes(3), "PLAYER_LOCATION", "Stanton2_Crusader_Orbit"));
        journal.ObserveLine(Location(at.AddMinutes(4), "RequestLocationInventory", "RR_P1_L2_Station"));
        // The exact first line is fed again; together with the third line's repeat of Lorville,
        // the asserts below show that each arrival is awarded only once.
        journal.ObserveLine(lorville);
        var read = await ReadUntilAsync(host, generation, context, "journey-station-rr-p1-l2");

        // The station arrival earns its own achievement, progress toward journey-stanton stands at
        // 2, and rarity uses a 30-day window.
        Assert.Equal(["journey-area18", "journey-lorville", "journey-station-rr-p1-l2"],
            read["payload"]!["earnedAt"]!.AsObject().Select(p => p.Key).Order());
        Assert.Equal(2, read["payload"]!["progress"]!["journey-stanton"]!.GetValue<int>());
        Assert.Equal(30, read["payload"]!["rarity"]!["windowDays"]!.GetValue<int>());
        // Only two cards are shown, in arrival order. The station achievement is earned but not
        // celebrated, and neither repeat of Lorville adds a card.
        Assert.Equal(["journey-lorville", "journey-area18"], cards.Shown.Select(c => c.AchievementId));
    }

    /// <summary>
    /// Platform achievements posted to WebApiStub are celebrated once per unlocked item, and their
    /// whole catalog, locked items included, is returned by a restarted host in local mode.
    /// </summary>
    [Fact]
    public async Task APlatformUnlockIsShownOnceAndItsCatalogKeptForOfflineUse()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // Registers the account with WebApiStub before any host signs in.
        using (var form = new FormUrlEncodedContent([new("nickname", "Trader")]))
            (await browser.PostAsync(new Uri(stub.Address, "account/register"), form)).EnsureSuccessStatusCode();
        // Id 7 is posted unlocked and id 8 locked; the host exposes them as fenlaria-7 and
        // fenlaria-8.
        await stub.PostAsync(browser, "account/achievements", new { id = 7, name = "商业精英", type = "NORMAL", unlocked = true });
        await stub.PostAsync(browser, "account/achievements", new { id = 8, name = "商业大亨", type = "NORMAL", unlocked = false });
        var cards = new Cards();
        var root = HostConnection.NewDataRoot();
        long revision;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser), new Host.DesktopParts { Celebrations = cards }))
        {
            await host.RequestAsync("account.login");
            var generation = await EventAsync(host, "account.changed");
            // Polls up to 40 × 250 ms = 10 s for the first card, since it arrives without any
            // further request.
            for (var wait = 0; wait < 40 && cards.Shown.Count == 0; wait++) await Task.Delay(250);

            // Only the unlocked item yields a card, and the card keeps the name as posted.
            Assert.Equal("fenlaria-7", Assert.Single(cards.Shown).AchievementId);
            Assert.Equal("商业精英", cards.Shown[0].DisplayName);
            Assert.Equal("ok", Status(await ExecuteAsync(host, generation, "applyMode", "mode", "local")));
            revision = (await host.RequestAsync("onboarding.mode.read", generation: generation))["payload"]!["revision"]!.GetValue<long>();
        }
        // The same Cards instance goes to the restarted host, so any repeat celebration would show
        // up in its count.
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser), new Host.DesktopParts { Celebrations = cards }))
        {
            // The platform catalog is read by revision, like the collection in the first test.
            var kept = await restarted.RequestAsync("onboarding.mode.fenlariaAchievements", new { schemaVersion = 1, revision });

            Assert.Equal("ok", Status(kept));
            var items = kept["payload"]!["items"]!.AsArray();
            Assert.Equal(["fenlaria-7", "fenlaria-8"], items.Select(item => Text(item!["id"])));
            Assert.Equal([true, false], items.Select(item => item!["unlocked"]!.GetValue<bool>()));
            // Still one card, so the restart did not celebrate fenlaria-7 again.
            Assert.Single(cards.Shown);
        }
    }
}
