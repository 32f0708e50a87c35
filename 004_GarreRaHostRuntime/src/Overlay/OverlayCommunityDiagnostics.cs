using System.Diagnostics.Tracing;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// ETW diagnostics for the community overlay read path. The event
/// source is `[EventSource(Name = "GarreRa-OverlayCommunity")]`.
/// </summary>
[System.Diagnostics.Tracing.EventSource(Name = "GarreRa-OverlayCommunity")]
internal sealed class OverlayCommunityDiagnostics : System.Diagnostics.Tracing.EventSource
{
    internal static readonly OverlayCommunityDiagnostics Log = new();

    /// <summary>
    /// Event id 1 here must equal the id passed to WriteEvent, and the WriteEvent arguments must
    /// match this method's parameters in order and type.
    /// </summary>
    [System.Diagnostics.Tracing.Event(1, Level = System.Diagnostics.Tracing.EventLevel.Informational)]
    public void Read(string phase, string reason, long elapsedMs, long leaseRemainingMs)
    {
        // Skips building the event when no listener has enabled this source.
        if (IsEnabled())
        {
            WriteEvent(1, phase, reason, elapsedMs, leaseRemainingMs);
        }
    }
}
