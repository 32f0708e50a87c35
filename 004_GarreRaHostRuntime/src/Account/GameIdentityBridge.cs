/*
 * Names the game-identity bridge capability and its three request names, and decides whether an
 * incoming name is one of those requests.
 */
using GarreRa.HostRuntime.Browser;
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

internal static class GameIdentityBridge
{
    internal const string Capability = "account.gameIdentity.v1";
    internal const string RequestCode = "account.gameIdentity.requestCode";
    internal const string Verify = "account.gameIdentity.verify";
    internal const string OpenProfile = "account.gameIdentity.openRsiProfile";

    /// <summary>
    /// Matches the three request constants exactly and case-sensitively; the Capability string is
    /// not treated as a request.
    /// </summary>
    internal static bool IsRequest(string name) =>
        name is RequestCode or Verify or OpenProfile;
}
