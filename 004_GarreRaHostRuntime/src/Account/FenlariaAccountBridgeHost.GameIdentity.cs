using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class FenlariaAccountBridgeHost
{
    internal event Action<long>? GameIdentityChanged;

    internal Task<object> GameIdentityAsync(BridgeAccountContext context, long generation, string name, JsonElement payload,
        CancellationToken token) => Unavailable<object>();

    internal static void ValidateGameIdentityPayload(string operation, JsonElement payload) { }
}
