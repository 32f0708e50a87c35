/*
 * Checks that choosing local mode after signing in takes the host offline while it keeps the
 * account's data. The first test signs in through the web API stub and applies local mode with
 * ExecuteAsync. It then reads the offline account and achievements, starts a second host on the
 * same data root and expects the same revision and display name. The second test expects
 * account.getCurrent to report signedOut while the token vault file still holds an active account
 * key. Every execute call reads onboarding state first, so it carries the state key and checkpoint
 * facts the host has just reported.
 */
using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// A signed-in player who chooses local mode in first use goes offline keeping the account: the
/// offline reads answer from what this device stored for it, also after a restart.
/// </summary>
public sealed class OfflineModeTests
{
    /// <summary>
    /// Reads onboarding state, then sends onboarding.execute built from that read. Element 0 of the
    /// payload array becomes expectedStateKey, and sourceKey and evidenceKey come from the facts
    /// object at element 3. Both requests carry the same generation.
    /// </summary>
    internal static async Task<JsonNode> ExecuteAsync(HostConnection host, long generation, string action, string step, string? mode)
    {
        var read = await host.RequestAsync("onboarding.read", generation: generation);
        var facts = read["payload"]![3]!;
        return await host.RequestAsync("onboarding.execute", new
        {
            schemaVersion = 1,
            expectedStateKey = read["payload"]![0]!.GetValue<string>(),
            checkpoint = new { step, mode, sourceKey = Text(facts["sourceKey"]), evidenceKey = Text(facts["evidenceKey"]) },
            action,
        }, generation);
    }

    [Fact]
    public async Task ASignedInPlayerChoosingLocalGoesOfflineKeepingTheAccountAcrossARestart()
    {
        // The stub, its browser and root outlive the first host, so the restarted host below signs
        // in against the same stub and reads the same stored files.
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        string displayName;
        long revision;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var login = await host.RequestAsync("account.login");
            displayName = Text(login["payload"]!["displayName"])!;
            // The account.changed event yields the generation number that every later request of
            // this host passes along.
            var generation = await EventAsync(host, "account.changed");

            var applied = await ExecuteAsync(host, generation, "applyMode", "mode", "local");

            Assert.Equal("ok", Status(applied));
            var mode = await host.RequestAsync("onboarding.mode.read", generation: generation);
            Assert.Equal("offline", Text(mode["payload"]!["state"]));
            // Captured outside the using block so the restarted host can be checked against it;
            // offline reads are requested with this revision.
            revision = mode["payload"]!["revision"]!.GetValue<long>();
            var account = await host.RequestAsync("onboarding.mode.offline", new { schemaVersion = 1, revision }, generation);
            Assert.Equal(displayName, Text(account["payload"]!["displayName"]));
            var achievements = await host.RequestAsync("onboarding.mode.achievements", new { schemaVersion = 1, revision }, generation);
            Assert.Equal("ok", Status(achievements));
            // earnedAt is an object keyed per achievement; the stub account has none, so it must
            // be empty.
            Assert.Empty(achievements["payload"]!["earnedAt"]!.AsObject());
        }
        // Same root and stub settings: only what the first host wrote to disk can explain the
        // offline state seen here.
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // No generation is passed after the restart; the host answers from its stored offline
            // state.
            var mode = await restarted.RequestAsync("onboarding.mode.read");
            Assert.Equal("offline", Text(mode["payload"]!["state"]));
            Assert.Equal(revision, mode["payload"]!["revision"]!.GetValue<long>());

            var account = await restarted.RequestAsync("onboarding.mode.offline", new { schemaVersion = 1, revision });
            var hangar = await restarted.RequestAsync("onboarding.mode.hangar", new { schemaVersion = 1, revision });

            Assert.Equal(displayName, Text(account["payload"]!["displayName"]));
            Assert.Equal("ok", Status(hangar));
            Assert.Empty(hangar["payload"]!["ships"]!.AsArray());
        }
    }

    [Fact]
    public async Task GoingOfflineStopsServingTheAccountButKeepsItsCredential()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // No data root is given, so the vault path below is taken from host.DataRoot.
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        await host.RequestAsync("account.login");
        var generation = await EventAsync(host, "account.changed");

        await ExecuteAsync(host, generation, "applyMode", "mode", "local");

        var current = await host.RequestAsync("account.getCurrent", generation: generation);
        Assert.Equal("signedOut", Text(current["payload"]!["state"]));
        // The vault file is parsed directly. Going offline must leave activeAccountKey set and add
        // no retirement entry, while cancelLogin in the online tests clears the key.
        var vault = JsonNode.Parse(File.ReadAllText(Path.Combine(host.DataRoot, "fenlaria-token-vault.local.json")))!;
        Assert.NotNull(Text(vault["activeAccountKey"]));
        Assert.Null(vault["retirement"]);
    }
}
