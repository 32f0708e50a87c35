/*
 * Holds the hangar runtime, a generation source and an optional game overlay for answering bridge
 * requests, publishes the fourteen "execHangar." capability names, and builds error replies for
 * failed requests.
 */
using GarreRa.NativeBridge;
using System.Collections.Generic;

namespace GarreRa.HostRuntime.Tools;

public sealed partial class ExecHangarBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    private ExecHangarRuntime runtime;
    private Func<long> generation;
    private ExecHangarGameOverlay? gameOverlay;

    public ExecHangarBridgeDispatcher(ExecHangarRuntime runtime, Func<long> generation, ExecHangarGameOverlay? gameOverlay = null)
    {
        this.runtime = runtime;
        this.generation = generation;
        this.gameOverlay = gameOverlay;
    }

    /// <summary>
    /// The add and remove accessors drop the handler, so subscribing registers nothing and this
    /// dispatcher raises no events through it.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }
    public static IReadOnlyList<string> Capabilities { get; } = new[]{"execHangar.read","execHangar.refresh","execHangar.save",
        "execHangar.start","execHangar.continuous","execHangar.stop","execHangar.extend",
        "execHangar.addHour","execHangar.restore","execHangar.preview","execHangar.test",
        "execHangar.gameOverlay.read","execHangar.gameOverlay.pin","execHangar.gameOverlay.unpin"};

    /// <summary>
    /// The code is prefixed, so "busy" becomes "execHangar.busy"; the message text is the same for
    /// every code, and the batch carries no follow-up envelopes.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code)
        => new(BridgeEnvelope.ErrorResponse(request, new BridgeError("execHangar." + code, "Hangar tool unavailable.", true)), Array.Empty<BridgeEnvelope>());
    /// <summary>
    /// Nothing is released here; the runtime and overlay passed in are left for their owner to
    /// dispose.
    /// </summary>
    public void Dispose() { }
}
