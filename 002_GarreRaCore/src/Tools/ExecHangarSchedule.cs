/*
 * Turns a validated calibration into timestamps of a repeating open and closed cycle. The
 * constructor derives the drifted cycle and open lengths once. Every query maps a time to a cycle
 * index measured from InitialOpenTime and back, then builds windows, light phases or reminder due
 * times from those lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Core.Tools;

public sealed class ExecHangarSchedule
{
    private readonly ExecHangarConfig _config;

    public ExecHangarSchedule(ExecHangarConfig config)
    {
        config.Validate(); _config = config;
        long cycle = (config.DesignOnlineMin + config.DesignOfflineMin) * 60000L;
        CycleMs = cycle + config.CycleDriftMs;
        // The open span keeps the designed share of the drifted cycle, rounded half up. For
        // example, 65 open minutes, 55 closed minutes and 1200 ms of drift give a CycleMs of
        // 7,201,200 and an OpenMs of 3,900,650.
        OpenMs = (long)Math.Floor(CycleMs * (config.DesignOnlineMin * 60000.0 / cycle) + 0.5);
        if (OpenMs <= 0 || CycleMs <= OpenMs) throw new ArgumentException("Invalid hangar cycle.");
    }

    public long CycleMs { get; }
    public long OpenMs { get; }

    /// <summary>
    /// Floor maps times before InitialOpenTime to negative indices instead of rounding them toward
    /// cycle zero.
    /// </summary>
    private long Index(DateTimeOffset now) =>
        (long)Math.Floor((now.ToUnixTimeMilliseconds() - _config.InitialOpenTime.ToUnixTimeMilliseconds()) / (double)CycleMs);

    /// <summary>
    /// checked throws on overflow instead of wrapping to a wrong time.
    /// </summary>
    private DateTimeOffset Start(long index) => _config.InitialOpenTime.AddMilliseconds(checked(index * CycleMs));

    public IReadOnlyList<ExecHangarWindow> Windows(DateTimeOffset now, int count = 6) =>
        Enumerable.Range(0, count).Select(i => {
            long idx = Index(now) + i;
            DateTimeOffset open = Start(idx);
            return new ExecHangarWindow(open, open.AddMilliseconds(OpenMs), idx + _config.CycleNumberOffset);
        }).ToArray();

    public IReadOnlyList<ExecHangarPhase> Phases(DateTimeOffset now)
    {
        var result = new List<ExecHangarPhase>();
        for (long i = Index(now); i <= Index(now) + 1; i++)
        {
            DateTimeOffset open = Start(i);
            long cycle = i + _config.CycleNumberOffset;
            // The open span is cut at multiples of 12/65, so five slices are 12/65 long and the
            // last is 5/65. Green lights count down from 5 to 0.
            var openShares = new[] { 0.0, 12.0 / 65.0, 24.0 / 65.0, 36.0 / 65.0, 48.0 / 65.0, 60.0 / 65.0, 1.0 };
            for (int p = 0; p < 6; p++)
                result.Add(new ExecHangarPhase(open.AddMilliseconds(Math.Ceiling(OpenMs * openShares[p])),
                    open.AddMilliseconds(Math.Ceiling(OpenMs * openShares[p + 1])), true, 5 - p, 0, cycle));
            DateTimeOffset close = open.AddMilliseconds(OpenMs);
            long closeMs = CycleMs - OpenMs;
            // The closed span is split into five equal slices, with green lights rising and red
            // lights falling. Using Ceiling on both edges makes each slice start exactly where the
            // previous one ended.
            for (int p = 0; p < 5; p++)
                result.Add(new ExecHangarPhase(close.AddMilliseconds(Math.Ceiling(closeMs * p / 5.0)),
                    close.AddMilliseconds(Math.Ceiling(closeMs * (p + 1) / 5.0)), false, p, 5 - p, cycle));
        }
        return result;
    }

    public IReadOnlyList<ExecHangarNotice> Due(DateTimeOffset after, DateTimeOffset now,
        ExecHangarReminders settings)
    {
        settings.Validate();
        // Polls more than 90 seconds apart return nothing, as do polls that are not moving
        // forward.
        if (!settings.Enabled || now <= after || now - after > TimeSpan.FromSeconds(90))
            return Array.Empty<ExecHangarNotice>();

        // The 120-minute look-ahead matches the largest allowed lead time, so boundaries up to two
        // hours ahead can still have a due time inside the poll gap.
        return Notices(after, now.AddMinutes(120), settings)
            .Where(n => n.Due > after && n.Due <= now)
            .OrderBy(n => n.Due)
            .ToArray();
    }

    public IReadOnlyList<ExecHangarNotice> Notices(DateTimeOffset from, DateTimeOffset through,
        ExecHangarReminders settings)
    {
        settings.Validate();
        if (through < from || through - from > TimeSpan.FromDays(4))
            throw new ArgumentException("Invalid monitoring interval.");

        var result = new List<ExecHangarNotice>();
        // One extra cycle on each side covers boundaries near the ends, and Add still drops any
        // boundary outside the range.
        for (long i = Index(from) - 1; i <= Index(through) + 1; i++)
        {
            DateTimeOffset open = Start(i), close = open.AddMilliseconds(OpenMs);
            if (settings.OnOpen) Add(open, "open", 0, true);
            if (settings.BeforeOpen) Add(open, "beforeOpen", settings.BeforeOpenMinutes, true);
            if (settings.BeforeChange) Add(open, "beforeChange", settings.BeforeChangeMinutes, true);
            // Without an explicit BeforeClose, the close reminder reuses the beforeChange kind.
            if (settings.CloseEnabled) Add(close, settings.BeforeClose is null ? "beforeChange" : "beforeClose",
                settings.CloseMinutes, false);
            if (settings.OnClose) Add(close, "close", 0, false);
            if (settings.LeaveWarning && close >= from && close <= through)
                result.Add(new ExecHangarNotice(open.AddMilliseconds(Math.Ceiling(OpenMs * (60.0 / 65.0))),
                    close, "leave", false));
        }
        return result.OrderBy(n => n.Due).ToArray();

        void Add(DateTimeOffset boundary, string kind, int lead, bool opening)
        {
            // Only the boundary must lie in range, so the due time, lead minutes earlier, may come
            // before from.
            if (boundary >= from && boundary <= through)
                result.Add(new ExecHangarNotice(boundary.AddMinutes(-lead), boundary, kind, opening));
        }
    }
}

public sealed record ExecHangarNotice(DateTimeOffset Due, DateTimeOffset Boundary, string Kind, bool Opening)
{
    /// <summary>
    /// Notices with the same boundary instant and kind share a key.
    /// </summary>
    public string Key => $"{Boundary.ToUnixTimeMilliseconds()}:{Kind}";
}
