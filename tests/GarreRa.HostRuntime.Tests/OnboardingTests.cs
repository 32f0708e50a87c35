namespace GarreRa.HostRuntime.Tests;

public sealed class OnboardingTests
{
    [Fact]
    public async Task NativeOverlayObservationReportsNoOverlayOnThisHost()
    {
        await using var host = await HostConnection.StartAsync();
        Assert.Contains("onboarding.nativeOverlayObservation.v1", host.Hello["payload"]!["capabilities"]!.AsArray().Select(c => c!.GetValue<string>()));

        var reply = await host.RequestAsync("onboarding.nativeOverlayObservation.read");

        Assert.Equal("ok", reply["status"]!.GetValue<string>());
        Assert.Equal("unavailable", reply["payload"]!["windowState"]!.GetValue<string>());
        Assert.Equal("unavailable", reply["payload"]!["hotkey"]!["state"]!.GetValue<string>());
        Assert.False(reply["payload"]!["nativeWindowVisible"]!.GetValue<bool>());
    }

    [Fact]
    public async Task NativeOverlayObservationRefusesAnExtraPayloadField()
    {
        await using var host = await HostConnection.StartAsync();

        var reply = await host.RequestAsync("onboarding.nativeOverlayObservation.read", new { schemaVersion = 1, extra = true });

        Assert.Equal("firstUse.invalid_request", reply["error"]!["code"]!.GetValue<string>());
    }
}
