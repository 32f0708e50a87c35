/*
 * Groups one response envelope with a read-only list of event envelopes.
 */
using System.Collections.Generic;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

public sealed record BridgeDispatchBatch(BridgeEnvelope Response, IReadOnlyList<BridgeEnvelope> Events);
