/*
 * Immutable record grouping a notice list with a bool-returning callback; the config, monitoring
 * end time, mute action and test flag are optional and default to null or false.
 */
using System;
using System.Collections.Generic;
using GarreRa.Core.Tools;

namespace GarreRa.HostRuntime.Tools
{
    public sealed record ExecHangarDelivery(
        IReadOnlyList<ExecHangarNotice> Notices,
        Func<bool> IsCurrent,
        ExecHangarConfig Config = null,
        DateTimeOffset? MonitoringEndsAt = null,
        Action Mute = null,
        bool Test = false);
}
