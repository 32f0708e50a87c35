/*
 * Contract that waits asynchronously for community activity changes after a cursor, for an account
 * context and generation, and returns a new cursor.
 */
using GarreRa.NativeBridge;
using System.Threading.Tasks;
using System.Threading;

namespace GarreRa.HostRuntime.Overlay;

internal interface IOverlayCommunityChangeReader
{
    Task<OverlayActivityCursor> WaitForChangesAsync(BridgeAccountContext owner, long generation, OverlayActivityCursor after, CancellationToken token);
}
