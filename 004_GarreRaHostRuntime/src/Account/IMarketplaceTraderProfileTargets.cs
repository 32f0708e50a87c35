/*
 * For an account context and generation, asynchronously builds a function that maps a JSON element
 * to an optional string.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal interface IMarketplaceTraderProfileTargets
{
    Task<Func<JsonElement, string?>> PrepareMarketTraderReferencesAsync(
        BridgeAccountContext context,
        long generation,
        CancellationToken token);
}
