using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Presence;
using GarreRa.NativeBridge;
using Microsoft.Extensions.Time.Testing;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The own play time published to visitors. This host accepts no game log, so no play time is
/// recorded here; the publisher is fed directly, on a fake clock.
/// </summary>
public sealed class VisitorGameplayTimeTests
{
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(300);

    [Fact]
    public async Task PublishedPlayTimeIsShownToVisitors()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var ownerBrowser = stub.Browser();
        using var visitorBrowser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        // The account host as the start creates it.
        using var owner = new FenlariaAccountBridgeHost(root, FenlariaEnvironmentSettings.For(stub.Address, stub.Address),
            uri => _ = ownerBrowser.GetAsync(uri), new Uri(stub.Address, "rsi/account/settings/profile"));
        await owner.LoginAsync(CancellationToken.None);
        var context = owner.CurrentContext!;
        var time = new FakeTimeProvider();
        using var publisher = new VisitorGameplayTimePublisher(owner, new VisitorGameplayTimeReceiptStore(root),
            () => (owner.CurrentContext!, owner.Generation), time);
        await using var visitor = await HostConnection.StartAsync(null, stub.Settings(visitorBrowser));
        var login = await visitor.RequestAsync("account.login");
        var generation = await EventAsync(visitor, "account.changed");
        async Task<JsonNode?> SeenAsync() => (await visitor.RequestAsync("users.profile", new { schemaVersion = 1, userId = context.Subject },
            generation, login["accountContext"]))["payload"]!["profile"]!["gameplayStatistics"];

        Assert.Null(await SeenAsync());
        publisher.Submit(context, owner.Generation, new VisitorGameplayTime(3600, 4));
        time.Advance(TimeSpan.FromSeconds(30));
        JsonNode? seen = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline && seen is null; await Task.Delay(200))
            seen = await SeenAsync();

        Assert.Equal(3600, seen!["playTimeSeconds"]!.GetValue<long>());
        Assert.Equal(new VisitorGameplayTime(3600, 4), new VisitorGameplayTimeReceiptStore(root).Read(context));
        var stale = await owner.WriteAsync(context, owner.Generation, new VisitorGameplayTime(7200, 3), CancellationToken.None);
        Assert.Equal(VisitorGameplayTimeOutcome.StaleRevision, stale.Outcome);
        var invalid = await owner.WriteAsync(context, owner.Generation, new VisitorGameplayTime(-1, 5), CancellationToken.None);
        Assert.Equal(VisitorGameplayTimeOutcome.Invalid, invalid.Outcome);
        Assert.Equal(3600, (await SeenAsync())!["playTimeSeconds"]!.GetValue<long>());
    }

    [Fact]
    public async Task ThePublisherDebouncesBacksOffAndSkipsAStaleRevision()
    {
        var root = HostConnection.NewDataRoot();
        var owner = new BridgeAccountContext("local", "fenlaria", "7");
        var time = new FakeTimeProvider();
        var remote = new ScriptedRemote();
        var receipts = new VisitorGameplayTimeReceiptStore(root);
        // Advances the clock, waits for the writes expected by then (and a moment for their
        // results), and returns every write so far.
        async Task<List<VisitorGameplayTime>> AfterAsync(TimeSpan elapsed, int expected)
        {
            time.Advance(elapsed);
            for (var deadline = DateTime.UtcNow.AddSeconds(10); remote.Writes.Count < expected && DateTime.UtcNow < deadline;)
                await Task.Delay(20);
            await Task.Delay(Settle);
            return [.. remote.Writes];
        }
        using (var publisher = new VisitorGameplayTimePublisher(remote, receipts, () => (owner, 1), time))
        {
            // The first value opens a 30 s window; a newer one replaces it without moving it.
            publisher.Submit(owner, 1, new(100, 1));
            await AfterAsync(TimeSpan.FromSeconds(10), 0);
            publisher.Submit(owner, 1, new(110, 2));
            Assert.Empty(await AfterAsync(TimeSpan.FromSeconds(19), 0));
            remote.Answers.Enqueue(VisitorGameplayTimeOutcome.TemporaryFailure);
            Assert.Equal([new(110, 2)], await AfterAsync(TimeSpan.FromSeconds(1), 1));

            // A temporary failure is retried after a minute.
            remote.Answers.Enqueue(VisitorGameplayTimeOutcome.StaleRevision);
            Assert.Single(await AfterAsync(TimeSpan.FromSeconds(59), 1));
            Assert.Equal(2, (await AfterAsync(TimeSpan.FromSeconds(1), 2)).Count);

            // The revision called stale is not sent again; a newer one is.
            publisher.Submit(owner, 1, new(120, 2));
            Assert.Equal(2, (await AfterAsync(TimeSpan.FromSeconds(30), 2)).Count);
            publisher.Submit(owner, 1, new(130, 3));
            Assert.Equal(new VisitorGameplayTime(130, 3), (await AfterAsync(TimeSpan.FromSeconds(30), 3)).Last());
        }
        Assert.Equal(new VisitorGameplayTime(130, 3), receipts.Read(owner));

        // A value already accepted, as the receipt tells, is not written again after a restart.
        using (var restarted = new VisitorGameplayTimePublisher(remote, receipts, () => (owner, 2), time))
        {
            restarted.Submit(owner, 2, new(130, 3));
            Assert.Equal(3, (await AfterAsync(TimeSpan.FromSeconds(30), 3)).Count);
        }
    }

    /// <summary>
    /// Answers each write with the next queued outcome, Ok when none is queued.
    /// </summary>
    private sealed class ScriptedRemote : IVisitorGameplayTimeRemote
    {
        internal ConcurrentQueue<VisitorGameplayTimeOutcome> Answers { get; } = new();
        internal ConcurrentQueue<VisitorGameplayTime> Writes { get; } = new();

        public bool Supports(BridgeAccountContext owner, long generation) => true;

        public Task<VisitorGameplayTimeResult> WriteAsync(BridgeAccountContext owner, long generation, VisitorGameplayTime value,
            CancellationToken token)
        {
            Writes.Enqueue(value);
            return Task.FromResult(new VisitorGameplayTimeResult(Answers.TryDequeue(out var outcome) ? outcome : VisitorGameplayTimeOutcome.Ok));
        }
    }
}
