using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

public sealed partial class AccountBridgeRuntime
{
    /// <summary>
    /// Sends a request of the pet decoration progress client for <paramref name="context"/>
    /// through this runtime's account host; without one the request fails.
    /// </summary>
    internal Task<HttpResponseMessage> SendAppearanceProgressAsync(BridgeAccountContext context, HttpRequestMessage request, CancellationToken token) =>
        _host?.SendAppearanceProgressAsync(context, request, token) ?? throw new InvalidOperationException("No account host.");
}
