/*
 * Checks how ElteroAccountProgress talks to the appearance progress API through NordeZoClient. A
 * Relay takes the client's send delegate and records each request's path, account and generation
 * headers, and JSON body. It answers from a queue of scripted replies, so each test fixes the
 * server's side of a begin, report and retry sequence. The last test instead runs a full host
 * against WebApiStub with appearance use always on, then polls what the stub holds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using GarreRa.NativeBridge;
using GarreRa.PrivateAppearances.GaldaLia.Client;

namespace GarreRa.HostRuntime.Tests;

public sealed class AppearanceProgressTests
{
    /// <summary>
    /// One scope serves all tests: an account triple plus generation 3, which the relay expects as
    /// the GarreRa-Account value "production;fenlaria;pilot-1" and GarreRa-Generation "3".
    /// </summary>
    private static readonly ProgressScope Scope = new(new("production", "fenlaria", "pilot-1"), 3);
    private static readonly Guid Device = Guid.NewGuid();
    private static readonly Guid Lease = Guid.NewGuid();

    private sealed class Relay
    {
        /// <summary>
        /// Entries are appended in send order, so index 0 is the start call, 1 the first report and
        /// 2 any follow-up.
        /// </summary>
        internal readonly List<(string Path, string Account, string Generation, JsonObject? Body)> Seen = [];
        internal readonly Queue<(HttpStatusCode Status, string Body)> Replies = new();

        internal async Task<HttpResponseMessage> SendAsync(ProgressScope scope, HttpRequestMessage request, CancellationToken token)
        {
            var body = await request.Content!.ReadAsStringAsync(token);
            Seen.Add((request.RequestUri!.AbsolutePath, request.Headers.GetValues("GarreRa-Account").Single(),
                request.Headers.GetValues("GarreRa-Generation").Single(), JsonNode.Parse(body) as JsonObject));
            // Dequeue throws if the progress sends more requests than the test scripted, which
            // fails the test on an unexpected call.
            var (status, reply) = Replies.Dequeue();
            return new(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// A null lease is written as JSON null, which the conflict follow-up receipt uses.
    /// </summary>
    private static string Receipt(long revision, long totalMs, Guid? lease, long next, params string[] owned) =>
        new JsonObject
        {
            ["revision"] = revision, ["totalMs"] = totalMs, ["owned"] = new JsonArray(owned.Select(x => (JsonNode)x!).ToArray()),
            ["leaseId"] = lease?.ToString(), ["nextSequence"] = next
        }.ToJsonString();

    /// <summary>
    /// Each call builds a fresh progress over the relay, with a fixed scope and device id.
    /// </summary>
    private static ElteroAccountProgress Progress(Relay relay) =>
        new(new NordeZoClient(new Uri("http://127.0.0.1:5000/"), relay.SendAsync), () => Scope, Device);

    /// <summary>
    /// Begin takes the lease from a 201 receipt. The report then sends that lease and adopts the
    /// server's total of 900,000, rather than adding 100,000 to 800,000 locally.
    /// </summary>
    [Fact]
    public async Task BeginThenReportSendsTheLeaseAndTakesTheServerTotal()
    {
        var relay = new Relay();
        relay.Replies.Enqueue((HttpStatusCode.Created, Receipt(4, 800_000, Lease, 1, "yarn")));
        relay.Replies.Enqueue((HttpStatusCode.OK, Receipt(5, 900_000, Lease, 2, "yarn", "bell")));
        using var progress = Progress(relay);

        await progress.BeginAsync();
        Assert.True(progress.Snapshot.CanObserveUsage);
        await progress.ReportAsync(100_000);

        var snapshot = progress.Snapshot;
        Assert.Equal(("ready", 900_000L, false), (snapshot.State, snapshot.TotalMs, snapshot.HasPendingReport));
        Assert.Equal(["yarn", "bell"], snapshot.Owned);
        Assert.Equal(["/api/appearance-progress/galdalia/v1/start", "/api/appearance-progress/galdalia/v1/report"],
            relay.Seen.Select(x => x.Path));
        Assert.All(relay.Seen, x => Assert.Equal(("production;fenlaria;pilot-1", "3"), (x.Account, x.Generation)));
        var report = relay.Seen[1].Body!;
        // The report body must have exactly these seven keys, sorted ordinally so the check does
        // not depend on serializer order.
        Assert.Equal(["close", "deviceId", "leaseId", "observedMs", "requestId", "sequence", "version"],
            report.Select(x => x.Key).Order(StringComparer.Ordinal));
        Assert.Equal((Lease.ToString(), 100_000L, Device.ToString()),
            (report["leaseId"]!.GetValue<string>(), report["observedMs"]!.GetValue<long>(), report["deviceId"]!.GetValue<string>()));
    }

    /// <summary>
    /// A 409 on report makes the progress drop its lease and pending report and read the state from
    /// the base path, whose receipt carries no lease. The snapshot turns unavailable with the
    /// server's 1,000,000 total and can no longer observe use.
    /// </summary>
    [Fact]
    public async Task ConflictDropsLeaseAndPendingAndTakesTheServerRead()
    {
        var relay = new Relay();
        relay.Replies.Enqueue((HttpStatusCode.Created, Receipt(4, 800_000, Lease, 1, "yarn")));
        relay.Replies.Enqueue((HttpStatusCode.Conflict, """{"version":1,"error":"conflict"}"""));
        relay.Replies.Enqueue((HttpStatusCode.OK, Receipt(6, 1_000_000, null, 9, "yarn", "bell")));
        using var progress = Progress(relay);

        await progress.BeginAsync();
        await progress.ReportAsync(20_000);

        var snapshot = progress.Snapshot;
        Assert.Equal(("unavailable", 1_000_000L, false, false),
            (snapshot.State, snapshot.TotalMs, snapshot.CanObserveUsage, snapshot.HasPendingReport));
        Assert.Equal("/api/appearance-progress/galdalia/v1/", relay.Seen[2].Path);
    }

    /// <summary>
    /// The second reply is a valid receipt padded with 2000 owned entries, which pushes it past 8
    /// KiB. The progress refuses it and keeps the report pending, and the retry must resend the
    /// same requestId.
    /// </summary>
    [Fact]
    public async Task ReplyOverEightKibKeepsTheReportPendingForRetry()
    {
        var relay = new Relay();
        relay.Replies.Enqueue((HttpStatusCode.Created, Receipt(4, 800_000, Lease, 1, "yarn")));
        relay.Replies.Enqueue((HttpStatusCode.OK, Receipt(5, 900_000, Lease, 2, ["yarn", .. Enumerable.Repeat("bell", 2000)])));
        relay.Replies.Enqueue((HttpStatusCode.OK, Receipt(5, 900_000, Lease, 2, "yarn", "bell")));
        relay.Replies.Enqueue((HttpStatusCode.OK, Receipt(5, 900_000, Lease, 3, "yarn", "bell")));
        using var progress = Progress(relay);

        await progress.BeginAsync();
        await progress.ReportAsync(20_000);
        Assert.Equal(("unavailable", true), (progress.Snapshot.State, progress.Snapshot.HasPendingReport));

        await progress.RetryAsync();
        // Compares the values as JSON text, which holds whatever JSON type requestId is sent as.
        Assert.Equal(relay.Seen[1].Body!["requestId"]!.ToJsonString(), relay.Seen[2].Body!["requestId"]!.ToJsonString());
        Assert.Equal(("ready", false), (progress.Snapshot.State, progress.Snapshot.HasPendingReport));
    }

    [Fact]
    public async Task OverlayUseFromTheStartIsReportedAsPetTimeAndAStaleLeaseIsRefused()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // AppearanceUse always returns true, so the overlay counts as in use from the start.
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser), new DesktopParts { AppearanceUse = () => true });
        var member = (await host.RequestAsync("account.login"))["accountContext"]!["subject"]!.GetValue<string>();
        using var http = new HttpClient();
        var shown = new Uri(stub.Address, $"appearance-progress/{member}");
        // Polls the stub's record every 500 ms for up to 45 s until the condition holds, and
        // throws TimeoutException otherwise.
        async Task<JsonObject> HeldAsync(Func<JsonObject, bool> until)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(45); DateTime.UtcNow < deadline; await Task.Delay(500))
                if (await http.GetAsync(shown) is { IsSuccessStatusCode: true } reply
                    && (await reply.Content.ReadFromJsonAsync<JsonObject>())! is var held && until(held)) return held;
            throw new TimeoutException();
        }

        // The lease is checked with an empty report, then the next report carries the use since.
        var reported = await HeldAsync(held => held["reports"]!.GetValue<long>() >= 2);
        (await http.PostAsync(new Uri(stub.Address, $"appearance-progress/{member}/start"), null)).EnsureSuccessStatusCode();
        var refused = await HeldAsync(held => held["conflicts"]!.GetValue<long>() >= 1);

        // The reports before the refusal carry 15 to 30 seconds of use, and the refused report
        // adds nothing, so the total stays equal.
        Assert.InRange(reported["totalMs"]!.GetValue<long>(), 15_000, 30_000);
        Assert.Equal(reported["totalMs"]!.GetValue<long>(), refused["totalMs"]!.GetValue<long>());
    }
}
