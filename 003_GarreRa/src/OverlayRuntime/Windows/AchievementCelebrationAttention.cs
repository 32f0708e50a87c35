/*
 * Treats the user as present only when an idle time is known and is under five minutes.
 */
namespace GarreRa.OverlayRuntime.Windows;

internal static class AchievementCelebrationAttention
{
    internal static readonly TimeSpan IdleHold = TimeSpan.FromMinutes(5);
    internal static bool Present(uint? idleMilliseconds) => idleMilliseconds is { } idle && idle < IdleHold.TotalMilliseconds;
}
