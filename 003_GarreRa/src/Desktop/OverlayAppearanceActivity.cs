/*
 * Stamps each appearance activity with a process-wide, thread-safe increasing sequence number,
 * starting at 1, alongside its time.
 */
using System.Threading;
namespace GarreRa.Desktop;
internal readonly record struct OverlayAppearanceActivity(long Sequence, DateTimeOffset OccurredAt)
{
    private static long _next;
    internal static OverlayAppearanceActivity Create(DateTimeOffset occurredAt) =>
        new(Interlocked.Increment(ref _next), occurredAt);
}
