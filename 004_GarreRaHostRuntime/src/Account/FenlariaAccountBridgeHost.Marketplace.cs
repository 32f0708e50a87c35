using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The marketplace calls of the signed-in trader: one app API call with the session's bearer, for
/// the account of the request at its generation.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// The platform member id of <paramref name="context"/> while it is signed in at
    /// <paramref name="generation"/>. No signed-in account is marketplace.sign_in_required; another
    /// account or generation is marketplace.context_changed.
    /// </summary>
    internal long MarketplaceTrader(BridgeAccountContext? context, long generation)
    {
        lock (_gate)
        {
            if (_disposed || _account is null) throw new AccountBridgeHostException("marketplace.sign_in_required");
            if (context is null || _context != context || generation != Generation) throw new AccountBridgeHostException("marketplace.context_changed");
            return long.TryParse(_account.Session.Subject, out var id) ? id : 0;
        }
    }

    /// <summary>
    /// Sends <paramref name="body"/> to <c>app-api/</c><paramref name="route"/> for the trader.
    /// A refusal keeps the platform's marketplace code (its message), or the code
    /// <paramref name="refusal"/> gives for the platform's code and message; any other refusal is
    /// marketplace.unavailable, a refused bearer marketplace.sign_in_required.
    /// </summary>
    internal async Task<JsonElement> MarketplaceCallAsync(BridgeAccountContext? context, long generation, HttpMethod method, string route,
        object? body, CancellationToken token, Func<long, string?, string>? refusal = null)
    {
        MarketplaceTrader(context, generation);
        FenlariaOAuthSession session;
        lock (_gate) session = _account!.Session;
        try
        {
            var (data, _) = await _client.SendResourceRequestAsync(session,
                (active, ct) => _client.SendAsync(active, method, "app-api/" + route, body, ct), token, null).ConfigureAwait(false);
            return data;
        }
        catch (FenlariaApiResultException refused)
        {
            throw new AccountBridgeHostException(refusal?.Invoke(refused.Code, refused.Reason)
                ?? (refused.Reason.StartsWith("marketplace.", StringComparison.Ordinal) ? refused.Reason : "marketplace.unavailable"));
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("marketplace.sign_in_required");
        }
        catch (Exception error) when (error is HttpRequestException or FenlariaApiProtocolException && !token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("marketplace.unavailable", true);
        }
    }
}
