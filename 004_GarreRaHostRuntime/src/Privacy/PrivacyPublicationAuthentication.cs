/*
 * Runs a privacy publication request through the OAuth client's session handling and translates
 * its authentication errors. A 401 carrying identity_unavailable becomes
 * FenlariaApiAuthenticationException, so the OAuth client sees it as an authentication failure.
 * Any authentication or refresh failure that escapes the client is mapped back to
 * AccountBridgeHostException, unless the token was cancelled.
 */
using System.Net;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Privacy;

internal static class PrivacyPublicationAuthentication
{
    internal static async Task<(T Value, FenlariaOAuthSession Session)> SendAsync<T>(
        OAuthPkceClient oauth,
        FenlariaOAuthSession session,
        Func<FenlariaOAuthSession, CancellationToken, Task<T>> send,
        CancellationToken token)
    {
        try
        {
            return await oauth.SendResourceRequestAsync(session, async (active, ct) =>
            {
                // Only this status and code pair is converted; other bridge exceptions pass
                // through unchanged.
                try { return await send(active, ct).ConfigureAwait(false); }
                catch (AccountBridgeHostException ex) when (
                    ex.HttpStatus == HttpStatusCode.Unauthorized &&
                    ex.Code == "privacy_publication.identity_unavailable")
                { throw new FenlariaApiAuthenticationException("Privacy publication authorization expired."); }
            }, token, null).ConfigureAwait(false);
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException(
                "privacy_publication.identity_unavailable", false, null, null);
        }
        catch (FenlariaRefreshTemporarilyUnavailableException) when (!token.IsCancellationRequested)
        {
            // A temporarily unavailable refresh gets the same treatment, with its own code and the
            // flag set to true instead of false.
            throw new AccountBridgeHostException(
                "privacy_publication.temporarily_unavailable", true, null, null);
        }
    }
}
