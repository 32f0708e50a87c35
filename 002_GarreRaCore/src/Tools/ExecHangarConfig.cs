/*
 * Holds the calibration and reminder settings that the hangar schedule reads. The config fixes
 * when cycle zero opened, the designed open and closed minutes, and the drift added to each cycle.
 * The reminder settings choose which notices are produced and how far ahead they fall due.
 */
using System;

namespace GarreRa.Core.Tools;

public sealed record ExecHangarConfig(string Version, string LastModified, string SourceUrl,
    DateTimeOffset InitialOpenTime, int CycleDriftMs, int DesignOnlineMin, int DesignOfflineMin,
    int CycleNumberOffset, bool Stale = false)
{
    public void Validate()
    {
        // SourceUrl may be null, but if it is set it must be an absolute https URI with no user
        // info. Drift is capped at one minute and each design span at one day.
        if (string.IsNullOrWhiteSpace(Version) || Version.Length > 80 || LastModified is null || LastModified.Length > 120 ||
            InitialOpenTime.Year is < 2020 or > 2100 || DesignOnlineMin is < 1 or > 1440 || DesignOfflineMin is < 1 or > 1440 ||
            Math.Abs((long)CycleDriftMs) > 60_000 || Math.Abs((long)CycleNumberOffset) > 1_000_000 ||
            SourceUrl is not null && (SourceUrl.Length > 2048 || !Uri.TryCreate(SourceUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != "https" || uri.UserInfo.Length != 0))
            throw new ArgumentException("Invalid hangar calibration.");
    }
}

public sealed record ExecHangarPhase(DateTimeOffset Start, DateTimeOffset End, bool Open,
    int GreenLights, int RedLights, long Cycle);

public sealed record ExecHangarWindow(DateTimeOffset Open, DateTimeOffset Close, long Cycle);

public sealed record ExecHangarReminders(
    bool Enabled = false, bool OnOpen = true, bool BeforeOpen = true, int BeforeOpenMinutes = 5,
    bool BeforeChange = true, int BeforeChangeMinutes = 5, bool? BeforeClose = null,
    int? BeforeCloseMinutes = null, bool OnClose = false, bool LeaveWarning = false,
    bool AutoDuringGame = false)
{
    public bool CloseEnabled => BeforeClose ?? BeforeChange;
    /// <summary>
    /// When the close settings are unset, they fall back to the before-change flag and lead time.
    /// </summary>
    public int CloseMinutes => BeforeCloseMinutes ?? BeforeChangeMinutes;
    public void Validate()
    {
        if (BeforeOpenMinutes is < 1 or > 120 || BeforeChangeMinutes is < 1 or > 120 || CloseMinutes is < 1 or > 120)
            throw new ArgumentException("Reminder lead time must be between 1 and 120 minutes.");
    }

    /// <summary>
    /// Enabled and AutoDuringGame are not counted here.
    /// </summary>
    public bool HasRules => OnOpen || BeforeOpen || BeforeChange || OnClose || CloseEnabled || LeaveWarning;
}
