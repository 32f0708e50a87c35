/*
 * Drives the host's onboarding requests through a HostConnection and checks each reply's status,
 * payload fields and error code. Most tests start one host on a fresh data root. Two tests start a
 * second host on the same root to check that a chosen mode and a finished local setup are still
 * there after a restart. The onboarding.read and execute payloads are indexed by position: entry 0
 * is the state key, entry 2 carries the checkpoint step and entry 3 carries the facts.
 */
using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Tests;

public sealed class OnboardingTests
{
    /// <summary>
    /// Meant for replies that are expected to fail; if a reply has no error object, the
    /// null-forgiving lookup throws instead of returning a code.
    /// </summary>
    private static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();

    /// <summary>
    /// Runs onboarding.execute with the fingerprint of the last read, as the front end does.
    /// </summary>
    private static async Task<JsonNode> ExecuteAsync(HostConnection host, string action, string step, string? mode)
    {
        // The read comes first so that execute gets the current state key; execute refuses a key
        // that no longer matches, as AStaleStateKeyIsRefused shows.
        var read = await host.RequestAsync("onboarding.read");
        // Absent sourceKey or evidenceKey facts become null through the null-conditional reads
        // below.
        var facts = read["payload"]![3]!;
        return await host.RequestAsync("onboarding.execute", new
        {
            schemaVersion = 1,
            expectedStateKey = read["payload"]![0]!.GetValue<string>(),
            checkpoint = new { step, mode, sourceKey = facts["sourceKey"]?.GetValue<string>(), evidenceKey = facts["evidenceKey"]?.GetValue<string>() },
            action,
        });
    }

    [Fact]
    public async Task ChoosingLocalModeOnThisDeviceSurvivesARestart()
    {
        var root = HostConnection.NewDataRoot();
        // The first host is disposed when this block ends, so the restarted host sees only what
        // this one left in the data root.
        await using (var host = await HostConnection.StartAsync(root))
        {
            var startup = await host.RequestAsync("onboarding.startup.read");
            Assert.Equal("ok", startup["status"]!.GetValue<string>());
            var before = await host.RequestAsync("onboarding.mode.read");
            // A fresh data root reports online until another mode is applied.
            Assert.Equal("online", before["payload"]!["state"]!.GetValue<string>());

            var applied = await ExecuteAsync(host, "applyMode", "mode", "local");

            Assert.Equal("ok", applied["status"]!.GetValue<string>());
            // The facts in the execute reply already show the new mode, without a separate read.
            Assert.Equal("local", applied["payload"]![3]!["activeMode"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var mode = await restarted.RequestAsync("onboarding.mode.read");
            Assert.Equal("local", mode["payload"]!["state"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task FinishingLocalSetupAfterSkippingTheLogKeepsTheStoreReadable()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            await ExecuteAsync(host, "applyMode", "mode", "local");
            // Skipping the log step leaves no source, which is why SaveAsync sends null source and
            // evidence keys.
            await ExecuteAsync(host, "skipLog", "log", "local");
            // Unlike ExecuteAsync, this sends no action and always uses mode local, so the same
            // helper serves both saveProgress and finish.
            async Task<JsonNode> SaveAsync(string name, string step)
            {
                var read = await host.RequestAsync("onboarding.read");
                return await host.RequestAsync(name, new
                {
                    schemaVersion = 1,
                    expectedStateKey = read["payload"]![0]!.GetValue<string>(),
                    checkpoint = new { step, mode = "local", sourceKey = (string?)null, evidenceKey = (string?)null },
                });
            }
            Assert.Equal("ok", (await SaveAsync("onboarding.saveProgress", "local"))["status"]!.GetValue<string>());

            // Finish moves the checkpoint to the summary step, as the reply's entry 2 confirms.
            var finished = await SaveAsync("onboarding.finish", "summary");

            Assert.Equal("ok", finished["status"]!.GetValue<string>());
            Assert.Equal("summary", finished["payload"]![2]!["step"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            Assert.Equal("ok", (await restarted.RequestAsync("onboarding.read"))["status"]!.GetValue<string>());
            var startup = await restarted.RequestAsync("onboarding.startup.read");
            // Searches the whole serialized startup payload, so the marker must appear nowhere in
            // it, not only in one field.
            Assert.DoesNotContain("unreadableProgress", startup["payload"]!.ToJsonString());
        }
    }

    [Fact]
    public async Task AnEmptyCompletionRecordIsAFailedReadOfTheStore()
    {
        var root = HostConnection.NewDataRoot();
        Directory.CreateDirectory(Path.Combine(root, "first-use-completion-v1"));
        // A zero-byte state.bin: the completion record exists but has no content.
        File.WriteAllBytes(Path.Combine(root, "first-use-completion-v1", "state.bin"), []);
        await using var host = await HostConnection.StartAsync(root);

        // An empty record is reported as a failed read rather than treated as a missing record.
        Assert.Equal("firstUse.completion_read_failed", Code(await host.RequestAsync("onboarding.read")));
    }

    [Fact]
    public async Task AStaleStateKeyIsRefused()
    {
        await using var host = await HostConnection.StartAsync();

        // The literal "stale" never matches the host's state key, so the request is refused before
        // the action runs.
        var reply = await host.RequestAsync("onboarding.execute", new
        {
            schemaVersion = 1,
            expectedStateKey = "stale",
            checkpoint = new { step = "mode", mode = "local", sourceKey = (string?)null, evidenceKey = (string?)null },
            action = "applyMode",
        });

        Assert.Equal("onboarding.context_changed", Code(reply));
    }

    [Fact]
    public async Task LocatingLogsFindsNoneWhereTheGameDoesNotRun()
    {
        await using var host = await HostConnection.StartAsync();
        // Local mode is applied first so that locateLogs runs from the log step in local mode.
        await ExecuteAsync(host, "applyMode", "mode", "local");

        var located = await ExecuteAsync(host, "locateLogs", "log", "local");

        Assert.Equal("ok", located["status"]!.GetValue<string>());
        // A successful search that finds nothing returns empty day and source lists instead of an
        // error.
        Assert.Empty(located["payload"]![3]!["localDaysAvailable"]!.AsArray());
        Assert.Equal(0, located["payload"]![3]!["sourceCount"]!.GetValue<int>());
    }

    [Fact]
    public async Task GuideStateNeedsALocalIdentity()
    {
        await using var host = await HostConnection.StartAsync();

        // Both requests go to a host with no local identity; the update carries a single markSeen
        // op.
        var read = await host.RequestAsync("guide.state.read", new { });
        var update = await host.RequestAsync("guide.state.update", new { ops = new[] { new { op = "markSeen", id = "welcome" } } });

        Assert.Equal("unavailable", read["payload"]!["status"]!.GetValue<string>());
        // The reply to the update reports unavailable in its payload, the same as the read.
        Assert.Equal("unavailable", update["payload"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task LocalStatisticsWaitForALocalIdentity()
    {
        await using var host = await HostConnection.StartAsync();

        var read = await host.RequestAsync("onboarding.localStatistics.read");

        // The request succeeds and reports inactive as a state rather than as an error code.
        Assert.Equal("ok", read["status"]!.GetValue<string>());
        Assert.Equal("inactive", read["payload"]!["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task DeviceReviewWaitsForALocalIdentity()
    {
        await using var host = await HostConnection.StartAsync();

        // Sent explicitly with HostConnection.NoPayload instead of an empty object.
        var review = await host.RequestAsync("onboarding.deviceReview.read", HostConnection.NoPayload);

        Assert.Equal("ok", review["status"]!.GetValue<string>());
        Assert.Equal("needsIdentity", review["payload"]!["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task OnlineSetupNeedsEvidenceOnAFreshDevice()
    {
        await using var host = await HostConnection.StartAsync();

        var online = await ExecuteAsync(host, "applyMode", "mode", "online");
        var login = await ExecuteAsync(host, "login", "mode", "online");

        // On a fresh root, online mode is refused for lack of evidence.
        Assert.Equal("firstUse.evidence_required", Code(online));
        // The login that follows is refused with a context_changed code, after online mode was not
        // applied.
        Assert.Equal("firstUse.context_changed", Code(login));
    }

    [Fact]
    public async Task NativeOverlayObservationReportsNoOverlayOnThisHost()
    {
        await using var host = await HostConnection.StartAsync();
        // The host must advertise this capability in its hello before the read is attempted.
        Assert.Contains("onboarding.nativeOverlayObservation.v1", host.Hello["payload"]!["capabilities"]!.AsArray().Select(c => c!.GetValue<string>()));

        var reply = await host.RequestAsync("onboarding.nativeOverlayObservation.read");

        Assert.Equal("ok", reply["status"]!.GetValue<string>());
        Assert.Equal("unavailable", reply["payload"]!["windowState"]!.GetValue<string>());
        Assert.Equal("unavailable", reply["payload"]!["hotkey"]!["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task NativeOverlayObservationRefusesAnExtraPayloadField()
    {
        await using var host = await HostConnection.StartAsync();

        // The unknown field extra alone makes an otherwise valid request invalid.
        var reply = await host.RequestAsync("onboarding.nativeOverlayObservation.read", new { schemaVersion = 1, extra = true });

        Assert.Equal("firstUse.invalid_request", Code(reply));
    }
}
