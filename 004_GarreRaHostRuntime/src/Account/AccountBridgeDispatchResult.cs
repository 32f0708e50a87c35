using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// One account dispatch: its response and the events collected while it ran, in sequence order.
/// </summary>
internal sealed record AccountBridgeDispatchResult(BridgeEnvelope Response, IReadOnlyList<BridgeEnvelope> Events);
