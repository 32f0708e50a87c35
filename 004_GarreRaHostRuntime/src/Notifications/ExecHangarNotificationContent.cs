/*
 * Value record for an exec-hangar notification: the Boundary time plus optional Config, monitoring
 * end and Mute callback.
 */
using GarreRa.Core.Tools;

namespace GarreRa.HostRuntime.Notifications;

public sealed record ExecHangarNotificationContent(
    bool Opening,
    bool AtOpen,
    DateTimeOffset Boundary,
    ExecHangarConfig? Config = null,
    DateTimeOffset? MonitoringEndsAt = null,
    Action? Mute = null,
    bool LeaveWarning = false,
    bool Test = false)
{
    /// <summary>
    /// Compact is outside the constructor, so callers set it with an initializer; unset means
    /// false.
    /// </summary>
    public bool Compact { get; init; }
}
