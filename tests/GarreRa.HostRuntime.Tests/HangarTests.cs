using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class HangarTests
{
    private static readonly object[] FirstPage =
        [new { pledgeKey = "P-1", acquired = "Sep. 1, 2014", ships = new[] { new { title = "Gladius", liner = "Aegis Dynamics" } } }];

    private static readonly object[] SecondPage =
    [
        new { pledgeKey = "P-2", acquired = "2020年5月1日", ships = new[]
        {
            new { title = "Cutlass Black", liner = "Drake Interplanetary" },
            new { title = "Aurora MR", liner = "Roberts Space Industries" },
        } },
    ];

    private static Task<JsonNode> ScanAsync(HostConnection host, long generation, long expected, int page, object[] pledges, int pageCount = 2) =>
        host.RequestAsync("hangar.scan", new { schemaVersion = 1, expectedRevision = expected, page, pageCount, pledges }, generation);

    /// <summary>
    /// Signs in on <paramref name="host"/> and returns the new generation.
    /// </summary>
    internal static async Task<long> SignInAsync(HostConnection host)
    {
        Assert.Equal("signedIn", Text((await host.RequestAsync("account.login"))["payload"]!["state"]));
        return await EventAsync(host, "account.changed");
    }

    [Fact]
    public async Task AScannedHangarSurvivesARestartAndIsRestoredFromTheAccountCopy()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var generation = await SignInAsync(host);
            Assert.Equal("nextPage", Text((await ScanAsync(host, generation, 0, 1, FirstPage))["payload"]!["next"]));
            Assert.Equal("recheckFirstPage", Text((await ScanAsync(host, generation, 0, 2, SecondPage))["payload"]!["next"]));
            var complete = await ScanAsync(host, generation, 0, 1, FirstPage);
            Assert.Equal("complete", Text(complete["payload"]!["state"]));
            Assert.Equal(1, complete["payload"]!["inventoryRevision"]!.GetValue<long>());

            var stale = await ScanAsync(host, generation, 0, 1, FirstPage);
            Assert.Equal("hangar.revision_conflict", Code(stale));

            // The account copy is published about a second after the change.
            JsonNode? cloud = null;
            for (var i = 0; i < 40 && cloud?["exists"]?.GetValue<bool>() != true; i++)
            {
                await Task.Delay(250);
                cloud = (await host.RequestAsync("hangar.cloud.read", generation: generation))["payload"];
            }
            Assert.True(cloud!["exists"]!.GetValue<bool>());
        }
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            await restarted.RequestAsync("account.getCurrent", new { schemaVersion = 1, restoreDisplayProgress = true });
            var read = await restarted.RequestAsync("hangar.read", generation: await EventAsync(restarted, "account.changed"));
            Assert.Equal(3, read["payload"]!["total"]!.GetValue<int>());
        }
        await using (var fresh = await HostConnection.StartAsync(null, stub.Settings(browser)))
        {
            var generation = await SignInAsync(fresh);
            var restored = await fresh.RequestAsync("hangar.cloud.restore", new { schemaVersion = 1, expectedRevision = 0 }, generation);
            Assert.Equal(3, restored["payload"]!["total"]!.GetValue<int>());
            var read = await fresh.RequestAsync("hangar.read", generation: generation);
            Assert.Equal(["Gladius", "Cutlass Black", "Aurora MR"], read["payload"]!["ships"]!.AsArray().Select(ship => Text(ship!["title"])));
            Assert.Equal("Sep. 1, 2014", Text(read["payload"]!["ships"]![0]!["acquiredText"]));
        }
    }

    [Fact]
    public async Task APledgeSeenTwiceOrAChangedFirstPageEndsTheScanUnsaved()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var generation = await SignInAsync(host);

        await ScanAsync(host, generation, 0, 1, FirstPage);
        var duplicate = await ScanAsync(host, generation, 0, 2, FirstPage);
        Assert.Equal("duplicatePledge", Text(duplicate["payload"]!["issue"]));
        Assert.Equal("start", Text(duplicate["payload"]!["next"]));

        await ScanAsync(host, generation, 0, 1, FirstPage);
        await ScanAsync(host, generation, 0, 2, SecondPage);
        var changed = await ScanAsync(host, generation, 0, 1, SecondPage);
        Assert.Equal("needsReview", Text(changed["payload"]!["state"]));
        Assert.Equal("pageChanged", Text(changed["payload"]!["issue"]));

        var outOfOrder = await ScanAsync(host, generation, 0, 2, SecondPage);
        Assert.Equal("invalidObservation", Text(outOfOrder["payload"]!["issue"]));
        var read = await host.RequestAsync("hangar.read", generation: generation);
        Assert.Equal(0, read["payload"]!["inventoryRevision"]!.GetValue<long>());
    }
}
