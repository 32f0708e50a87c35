using System.Net.Http.Headers;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class FenlariaAccountBridgeHost
{
    private HttpClient? _appearanceProgress;

    /// <summary>
    /// Sends a request of the pet decoration progress client to the relay for
    /// <paramref name="context"/>, with the account's bearer (refreshed first when it expired) and
    /// this device's relay session.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAppearanceProgressAsync(BridgeAccountContext context, HttpRequestMessage request, CancellationToken token)
    {
        var session = RequireSession(context);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _appearanceProgress ??= new HttpClient(_device.CreateHandler()) { Timeout = TimeSpan.FromSeconds(12) };
        }
        return (await _client.SendResourceRequestAsync(session, (active, ct) =>
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", active.AccessToken);
            return _appearanceProgress.SendAsync(request, ct);
        }, token, null).ConfigureAwait(false)).Value;
    }
}
