/*
 * Starts a host with no extra settings and checks bridge basics through HostConnection. The hello
 * message carries the host's own generation and a capabilities object. A request name that no
 * handler claims comes back as an error response. Cancelling an unknown correlation id still
 * answers ok.
 */
namespace GarreRa.HostRuntime.Tests;

public sealed class BridgeHostTests
{
    [Fact]
    public async Task HelloCarriesTheGenerationAndAnUnknownNameIsUnavailable()
    {
        await using var host = await HostConnection.StartAsync();
        Assert.Equal("bridge.hello", host.Hello["name"]!.GetValue<string>());
        Assert.Equal(host.Generation, host.Hello["payload"]!["generation"]!.GetValue<long>());
        Assert.NotNull(host.Hello["payload"]!["capabilities"]);

        // The reply is still a response message; the unclaimed name shows up only in its status
        // and error code.
        var reply = await host.RequestAsync("nothing.handlesThis");

        Assert.Equal("response", reply["messageType"]!.GetValue<string>());
        Assert.Equal("error", reply["status"]!.GetValue<string>());
        Assert.Equal("bridge.capability_unavailable", reply["error"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task CancelOfAnUnknownReadAnswersNotCancelled()
    {
        await using var host = await HostConnection.StartAsync();

        var reply = await host.RequestAsync("bridge.cancel", new { targetCorrelationId = "none" });

        Assert.Equal("ok", reply["status"]!.GetValue<string>());
        Assert.False(reply["payload"]!["cancelled"]!.GetValue<bool>());
    }
}
