using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The signed-in account's achievements, read from the relay's achievement service of the
/// stand-in, and what the device keeps of them.
/// </summary>
public sealed class AchievementsTests
{
    private static async Task<JsonNode> ExecuteAsync(HostConnection host, long generation, string action, string step, string? mode)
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
    public async Task TheCollectionIsReadAndKeptForOfflineUseAcrossARestart()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        long revision;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            Assert.Contains("achievements.v1", host.Hello["payload"]!["capabilities"]!.AsArray().Select(c => Text(c)));
            var login = await host.RequestAsync("account.login");
            var context = login["accountContext"]!;
            var generation = await EventAsync(host, "account.changed");

            var read = await host.RequestAsync("achievements.read", generation: generation, accountContext: context);
            var extra = await host.RequestAsync("achievements.read", new { schemaVersion = 1, all = true }, generation, context);
            var stale = await host.RequestAsync("achievements.read", generation: generation - 1, accountContext: context);

            Assert.Equal("ok", Status(read));
            Assert.Empty(read["payload"]!["earnedAt"]!.AsObject());
            Assert.False(read["payload"]!["refreshFailed"]!.GetValue<bool>());
            Assert.Equal("achievements.invalid_request", Code(extra));
            Assert.Equal("achievements.account_changed", Code(stale));

            Assert.Equal("ok", Status(await ExecuteAsync(host, generation, "applyMode", "mode", "local")));
            revision = (await host.RequestAsync("onboarding.mode.read", generation: generation))["payload"]!["revision"]!.GetValue<long>();
        }
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var kept = await restarted.RequestAsync("onboarding.mode.achievements", new { schemaVersion = 1, revision });

            Assert.Equal("ok", Status(kept));
            Assert.Empty(kept["payload"]!["earnedAt"]!.AsObject());
            Assert.NotNull(kept["payload"]!["cachedAt"]);
        }
    }
}
