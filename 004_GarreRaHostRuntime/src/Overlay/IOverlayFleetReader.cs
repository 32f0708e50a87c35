/*
 * Contract for fleet overlay data: it reads the fleet target for an account, reads that target's
 * content, and waits for changes after a cursor.
 */
using GarreRa.NativeBridge;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace GarreRa.HostRuntime.Overlay;

internal interface IOverlayFleetReader
{
    Task<OverlayCommunityTarget> ReadFleetTargetAsync(BridgeAccountContext owner, CancellationToken token);
    /// <summary>
    /// Content reading also takes a rosterReady callback, which receives content, and a
    /// communication flag.
    /// </summary>
    Task<InformationOverlayCommunityContent> ReadFleetContentAsync(BridgeAccountContext owner, OverlayCommunityTarget target, Action<InformationOverlayCommunityContent> rosterReady, bool communication, CancellationToken token);
    Task<OverlayActivityCursor> WaitFleetChangesAsync(BridgeAccountContext owner, long generation, OverlayActivityCursor after, CancellationToken token);
}
