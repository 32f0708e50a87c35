using System;
using System.Collections.Generic;
using GarreRa.Core.Tools;

namespace GarreRa.HostRuntime.Tools
{
    /// <summary>
    /// Complete independent execution state.
    /// </summary>
    public sealed record ExecHangarSnapshot(
        int SchemaVersion,
        int Revision,
        ExecHangarReminders Reminders,
        ExecHangarConfig Config,
        DateTimeOffset? FetchedAt,
        DateTimeOffset Now,
        bool Reliable,
        bool RefreshFailed,
        string DeliveryState,
        IReadOnlyList<ExecHangarPhase> Phases,
        IReadOnlyList<ExecHangarWindow> Windows,
        ExecHangarMonitoring Monitoring = null,
        ExecHangarPlan Plan = null,
        string MonitoringSource = "none",
        string GameMonitoringState = "disabled");
}
