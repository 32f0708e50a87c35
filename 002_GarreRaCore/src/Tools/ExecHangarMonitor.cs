namespace GarreRa.Core.Tools;

/// <summary>Retention and bounds of a monitoring sight.</summary>
/// <param name="Id">The unguessable monitor session identifier.</param>
/// <param name="StartedAt">Reference instant for due times at start.</param>
/// <param name="EndsAt">StartedAt plus Duration; at most two days later.</param>
/// <param name="OnlyNext">Watch only the next boundary after StartedAt.</param>
/// <param name="Target">Next boundary when OnlyNext (part of identity).</param>
/// <param name="MutedBoundary">Boundary muted when the monitor was enabled.</param>
public sealed record ExecHangarMonitoring(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset EndsAt,
    bool OnlyNext,
    DateTimeOffset? Target = null,
    DateTimeOffset? MutedBoundary = null)
{
    /// <summary>Validates the session and its bound.</summary>
    public void Validate()
    {
        // Target and MutedBoundary must each lie within two days of StartedAt. Neither is checked
        // against EndsAt.
        if (Id == Guid.Empty || EndsAt <= StartedAt || EndsAt - StartedAt > TimeSpan.FromDays(2)
                             || Target is { } target && (target < StartedAt || target > StartedAt.AddDays(2))
                             || MutedBoundary is { } mutedBoundary &&
                             (mutedBoundary < StartedAt || mutedBoundary > StartedAt.AddDays(2)))
            throw new ArgumentException("Invalid monitoring session.");
    }

    /// <summary>True while the watcher run may deliver notices.</summary>
    public bool Active(DateTimeOffset now) => now >= StartedAt && now <= EndsAt &&
                                                (!OnlyNext || Target is null || now <= Target.Value);
}

/// <summary>Notice selection state for one enabled calendar.</summary>
/// <param name="Active">Whether delivery is enabled.</param>
/// <param name="State">Diagnostic state: watching, waiting, noRules, noEvent, muted, complete, expired, stopped.</param>
/// <param name="Next">The earliest unrecorded due notice while active, or null.</param>
/// <param name="Outside">The first eligible notice outside a due boundary, or null.</param>
/// <param name="EndsAt">Monitoring end: finish time of an only-next notice, otherwise the session end.</param>
/// <param name="OnlyNext">Whether the monitoring watches only the next boundary (identity).</param>
/// <param name="Target">That boundary's finish when OnlyNext (identity, else null).</param>
/// <param name="Waiting">The event notice being waited for, or null.</param>
/// <param name="MutedBoundary">The boundary muted at enablement (null if none).</param>
/// <param name="StartedAt">Monitoring start instant, or null.</param>
public sealed record ExecHangarPlan(
    bool Active,
    string State,
    ExecHangarNotice? Next,
    ExecHangarNotice? Outside,
    DateTimeOffset? EndsAt,
    bool OnlyNext,
    DateTimeOffset? Target = null,
    ExecHangarNotice? Waiting = null,
    DateTimeOffset? MutedBoundary = null,
    DateTimeOffset? StartedAt = null);

/// <summary>The pure timetable toll and state machine.</summary>
public static class ExecHangarMonitor
{
    /// <summary>Immutable duplicate identity of <see cref="notice" /> within the monitoring.</summary>
    /// <param name="notice">The candidate.</param>
    /// <param name="watch">The monitoring, or null for the disabled-time scope.</param>
    /// <returns>monitor-unguessable-id:normalized-receipt-key</returns>
    public static string Receipt(ExecHangarNotice notice, ExecHangarMonitoring? watch)
    {
        // With a session, the key is prefixed with the session Id in 32-digit "N" form. The same
        // notice therefore gets a distinct receipt in each session.
        return watch is null ? notice.Key : $"{watch.Id:N}:{notice.Key}";
    }

    /// <summary>Notices of one kind eligible inside the monitoring instant and bound.</summary>
    /// <param name="schedule">The resolved Timetable.</param>
    /// <param name="now">Injected monitoring instant.</param>
    /// <param name="rules">Effective notice bundle (already selected via ExecHangarIngestor.Select).</param>
    /// <param name="watch">The monitoring; null means watch the future only.</param>
    /// <param name="mutedBoundary">Boundary muted while Notice was disabled (null meaning none).</param>
    /// <returns>Eligible notices in ascending boundary/due order.</returns>
    public static IReadOnlyList<ExecHangarNotice> Eligible(
        ExecHangarSchedule schedule,
        DateTimeOffset now,
        ExecHangarReminders rules,
        ExecHangarMonitoring? watch,
        DateTimeOffset? mutedBoundary = null)
    {
        // The search window reaches back at most 120 minutes, or only to StartedAt when the
        // session began later. Example: with now at 10:00 and StartedAt at 9:30, the window opens
        // at 9:30; with StartedAt at 7:00, it opens at 8:00. When watch is null the lifted
        // comparison is false, so the window opens 120 minutes back.
        var start = watch?.StartedAt > now.AddMinutes(-120) ? watch.StartedAt : now.AddMinutes(-120);
        return schedule.Notices(start, now.AddDays(2), rules)
            .Where(n => Includes(n, watch, mutedBoundary))
            .ToArray();
    }

    /// <summary>True when one candidate falls inside the monitoring bound and equals the next boundary when OnlyNext.</summary>
    /// <param name="notice">Candidate.</param>
    /// <param name="watch">The monitoring, or null for disabled-time scope.</param>
    /// <param name="mutedBoundary">Boundary muted while Notice was disabled.</param>
    /// <returns>True if eligible.</returns>
    public static bool Includes(ExecHangarNotice notice, ExecHangarMonitoring? watch,
        DateTimeOffset? mutedBoundary = null)
    {
        // With OnlyNext, a candidate must match Target exactly. If Target is null, no boundary is
        // excluded on that ground.
        if (watch is not null && (notice.Boundary < watch.StartedAt || notice.Boundary > watch.EndsAt ||
            watch.OnlyNext && watch.Target is { } target && notice.Boundary != target))
            return false;
        // The session's muted boundary takes precedence over the parameter. With neither set, the
        // comparison is against null and never excludes a notice.
        return notice.Boundary != (watch?.MutedBoundary ?? mutedBoundary);
    }

    /// <summary>Computes the state machine from persisted receipts.</summary>
    /// <param name="schedule">The resolved Timetable.</param>
    /// <param name="now">Injected monitoring instant.</param>
    /// <param name="rules">Effective notice bundle.</param>
    /// <param name="watch">The monitoring, or null for disabled-time scope.</param>
    /// <param name="receipts">Already recorded receipt keys (Monitoring:ReceiptKey).</param>
    /// <param name="mutedBoundary">Boundary muted while Notice was disabled (null meaning none).</param>
    /// <returns>Diagnostic plan.</returns>
    public static ExecHangarPlan Plan(
        ExecHangarSchedule schedule,
        DateTimeOffset now,
        ExecHangarReminders rules,
        ExecHangarMonitoring? watch,
        IReadOnlyCollection<string> receipts,
        DateTimeOffset? mutedBoundary = null)
    {
        var active = rules.Enabled && (watch is null || watch.Active(now));
        var notices = Eligible(schedule, now, rules, watch, mutedBoundary);

        var selectable = notices.Where(n => n.Boundary > now).OrderBy(n => n.Boundary).FirstOrDefault();
        // Only notices not yet past due and not yet recorded count. The receipt lookup uses the
        // session-scoped key, so receipts recorded under another session or with no session do not
        // match.
        var due = notices.Where(n => n.Due >= now && !receipts.Contains(Receipt(n, watch)))
            .OrderBy(n => n.Due).FirstOrDefault();
        // This lookup is independent of the eligible set. It starts at now, skips the muted
        // boundary, and with a session keeps only boundaries after EndsAt, so it can name the
        // first notice the session does not cover.
        var firstUncovered = schedule.Notices(now, now.AddDays(2), rules)
            .Where(n => n.Boundary != (watch?.MutedBoundary ?? mutedBoundary) &&
                        (watch is null || n.Boundary > watch.EndsAt))
            .OrderBy(n => n.Boundary).ThenBy(n => n.Due).FirstOrDefault();

        string state;
        // Checks run in priority order. A disabled rule set always reports "stopped", and an ended
        // session reports "complete" or "expired" before any rule or notice is examined.
        if (!rules.Enabled)
            state = "stopped";
        else if (watch?.OnlyNext == true && watch.Target is { } target && now > target)
            state = "complete";
        else if (watch is not null && now > watch.EndsAt)
            state = "expired";
        else if (!rules.HasRules)
            state = "noRules";
        else if (due is not null)
            state = "watching";
        else if (selectable is not null)
            state = "waiting";
        else
            state = (watch?.MutedBoundary ?? mutedBoundary) is { } muted && muted > now ? "muted" : "noEvent";

        // Next and Waiting are suppressed while inactive, but State is still computed, so a
        // diagnostic remains available.
        var next = active ? due : null;
        // Outside is filled only when nothing is due and nothing lies ahead among the eligible
        // notices.
        var outside = due is null && selectable is null ? firstUncovered : null;
        // The reported end is Target when OnlyNext and Target falls before EndsAt, otherwise the
        // session end, or null with no session.
        var endsAt = watch?.OnlyNext == true && watch.Target is { } nextTarget && nextTarget < watch.EndsAt
            ? (DateTimeOffset?)nextTarget
            : watch?.EndsAt;
        return new ExecHangarPlan(active, state, next, outside, endsAt, watch?.OnlyNext == true, watch?.Target, active ? selectable : null, watch?.MutedBoundary ?? mutedBoundary, watch?.StartedAt);
    }

    /// <summary>The earliest due still-unrecorded notice at or before now, normalised to now.</summary>
    /// <param name="schedule">The resolved Timetable.</param>
    /// <param name="now">Injected instant.</param>
    /// <param name="rules">Effective notice bundle.</param>
    /// <param name="watch">The monitoring, or null for disabled-time scope.</param>
    /// <returns>The notice due now, or null.</returns>
    public static ExecHangarNotice? Immediate(ExecHangarSchedule schedule, DateTimeOffset now,
        ExecHangarReminders rules,
        ExecHangarMonitoring? watch)
    {
        // The receipt set is empty, so previously delivered notices are not filtered out here.
        return Immediate(schedule, now, rules, watch, Array.Empty<string>());
    }

    /// <summary>Variant with explicit receipt set.</summary>
    /// <param name="schedule">The resolved Timetable.</param>
    /// <param name="now">Injected instant.</param>
    /// <param name="rules">Effective notice bundle.</param>
    /// <param name="watch">The monitoring, or null for disabled-time scope.</param>
    /// <param name="receipts">Already recorded receipt keys.</param>
    /// <param name="mutedBoundary">Boundary muted while Notice was disabled.</param>
    /// <returns>The notice due now, or null.</returns>
    public static ExecHangarNotice? Immediate(
        ExecHangarSchedule schedule,
        DateTimeOffset now,
        ExecHangarReminders rules,
        ExecHangarMonitoring? watch,
        IReadOnlyCollection<string> receipts,
        DateTimeOffset? mutedBoundary = null)
    {
        // Only notices whose due time has passed but whose boundary is still ahead qualify, and
        // "open" and "close" kinds never do. Among several, the nearest boundary wins, then the
        // latest due time, so the freshest overdue reminder for that boundary is chosen. The
        // result carries Due set to now rather than its scheduled time.
        return Eligible(schedule, now, rules, watch, mutedBoundary)
            .Where(n => n.Due <= now && n.Boundary > now && n.Kind is not("open" or "close") &&
                        !receipts.Contains(Receipt(n, watch)))
            .OrderBy(n => n.Boundary).ThenByDescending(n => n.Due).Select(n => n with { Due = now })
            .FirstOrDefault();
    }
}
