using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Desktop;

/// <summary>
/// Watches whether the own-ship ring is drawn, frame by frame, and writes a summary once
/// every <see cref="SummaryEverySeconds"/>. The summary counts the frames, the drawn frames,
/// the hides by reason, how long each dropout lasted, how often the ring came back within
/// <see cref="BackWithinSeconds"/>, and the render and refresh events seen meanwhile.
/// </summary>
internal sealed class OverlayVisorSelfRingWatch
{
    public const double SummaryEverySeconds = 60;
    public const double BackWithinSeconds = 1.0;

    private readonly Action<string> _write;
    /// <summary>
    /// Null until the first frame, so neither a return nor a dropout is counted on it.
    /// </summary>
    private bool? _drawn;
    private int _frames;
    private int _drawnFrames;
    private int _hidden;
    private int _back;
    private int _manySelfRows;
    private int _notComposed;
    private int _gapShort, _gapMid, _gapLong;
    private int _flashes, _intro, _clears;
    private int _topChecks, _topRaised;
    private int _refTimer, _refPush, _refModules, _refMenu, _refForced, _refSync;
    private OverlayVisorRenderCounts? _lastTotals;
    private double _windowStart = double.NaN;
    private double _hiddenAt = double.NegativeInfinity;
    private readonly Dictionary<string, int> _hiddenBy = new(StringComparer.Ordinal);

    public OverlayVisorSelfRingWatch(Action<string> write) => _write = write;

    /// <summary>
    /// Whether the ring for the local row can be drawn now, and if not, why: no local
    /// reading, the team panel hidden, no self row, or no member (first row per name)
    /// carrying a reading.
    /// </summary>
    internal static (bool Drawn, string Reason) SelfRing(
        bool showTeam, IReadOnlyList<OverlayVisorMember> members, int selfRows,
        OverlayVisorVitals local)
    {
        if (local == OverlayVisorVitals.None) return (false, "reading");
        if (!showTeam) return (false, "panel");
        if (selfRows < 1) return (false, "noSelfRow");
        // Only the first member per name counts, so a duplicate name with vitals on a later row
        // leaves the ring hidden.
        if (!members.GroupBy(m => m.Name).Select(g => g.First()).Any(m => m.Vitals != OverlayVisorVitals.None))
            return (false, "nameShared");
        return (true, null);
    }

    /// <summary>
    /// Per-frame sink. Judges whether the ring is drawn on this frame and records hides and
    /// returns. <paramref name="totals"/> are running render and refresh totals; their growth
    /// since the previous frame is added to the current summary.
    /// </summary>
    public void Observe(double now, bool showTeam, IReadOnlyList<OverlayVisorMember> members,
        int selfRows, OverlayVisorVitals local,
        OverlayVisorRenderCounts totals = default)
    {
        // A total that went backwards adds nothing, for example after the source counters restart.
        static int Up(int current, int before) => current < before ? 0 : current - before;

        // Non-finite times would break window and gap arithmetic, so such frames are dropped
        // whole.
        if (!double.IsFinite(now)) return;
        if (double.IsNaN(_windowStart))
        {
            _windowStart = now;
        }
        else if (now - _windowStart >= SummaryEverySeconds)
        {
            // The closing window is written before this frame's counts, so they land in the new
            // window.
            Flush();
            Reset(now);
        }

        // The first frame only sets the baseline; its totals are not counted as growth.
        if (_lastTotals is { } last)
        {
            _flashes += Up(totals.Flashes, last.Flashes);
            _intro += Up(totals.IntroFrames, last.IntroFrames);
            _clears += Up(totals.LiveClears, last.LiveClears);
            _topChecks += Up(totals.TopmostChecks, last.TopmostChecks);
            _topRaised += Up(totals.TopmostRaised, last.TopmostRaised);
            _refTimer += Up(totals.Refresh.Timer, last.Refresh.Timer);
            _refPush += Up(totals.Refresh.Push, last.Refresh.Push);
            _refModules += Up(totals.Refresh.Modules, last.Refresh.Modules);
            _refMenu += Up(totals.Refresh.Menu, last.Refresh.Menu);
            _refForced += Up(totals.Refresh.Forced, last.Refresh.Forced);
            _refSync += Up(totals.Refresh.Sync, last.Refresh.Sync);
        }
        _lastTotals = totals;

        var (drawn, reason) = SelfRing(showTeam, members, selfRows, local);
        _frames++;
        if (selfRows > 1) _manySelfRows++;
        if (drawn)
        {
            _drawnFrames++;
            if (totals.RingMissing) _notComposed++;
            // A draw within a second of a dropout counts as the ring coming back.
            if (_drawn == false && now - _hiddenAt <= BackWithinSeconds + 1e-9) _back++;
        }
        else if (_drawn == true)
        {
            // The first dropout has no earlier one; gaps measure the time since the previous
            // dropout began.
            if (double.IsFinite(_hiddenAt))
            {
                var ms = (now - _hiddenAt) * 1000.0;
                // e.g. hides 0.75 s apart count as mid; 0.6 s is mid and 0.9 s is mid as well.
                if (ms < 600.0) _gapShort++;
                else if (ms <= 900.0) _gapMid++;
                else _gapLong++;
            }
            _hidden++;
            _hiddenAt = now;
            // reason is never null here, since SelfRing only returns null when drawn.
            _hiddenBy[reason] = _hiddenBy.GetValueOrDefault(reason) + 1;
        }
        _drawn = drawn;
    }

    private void Flush()
    {
        // A window with no draws, hides or flashes writes nothing, though its counts are still
        // cleared.
        if (_drawnFrames == 0 && _hidden == 0 && _flashes == 0) return;
        var text = new System.Text.StringBuilder("visor-self-ring summary");
        text.Append(" frames=").Append(_frames).Append(" drawnFrames=").Append(_drawnFrames)
            .Append(" notComposed=").Append(_notComposed);
        text.Append(" hidden=").Append(_hidden).Append(" backIn1s=").Append(_back);
        // One per SelfRing reason.
        foreach (var reason in new[] { "reading", "panel", "noSelfRow", "nameShared" })
            text.Append(" hiddenBy.").Append(reason).Append('=')
                .Append(_hiddenBy.GetValueOrDefault(reason).ToString(System.Globalization.CultureInfo.InvariantCulture));
        text.Append(" gap.under600=").Append(_gapShort)
            .Append(" gap.600to900=").Append(_gapMid)
            .Append(" gap.over900=").Append(_gapLong);
        text.Append(" flashes=").Append(_flashes).Append(" introFrames=").Append(_intro)
            .Append(" liveClears=").Append(_clears);
        text.Append(" topmostChecks=").Append(_topChecks).Append(" topmostRaised=").Append(_topRaised);
        text.Append(" refresh.timer=").Append(_refTimer).Append(" refresh.push=").Append(_refPush)
            .Append(" refresh.modules=").Append(_refModules).Append(" refresh.menu=").Append(_refMenu)
            .Append(" refresh.forced=").Append(_refForced).Append(" refresh.sync=").Append(_refSync);
        text.Append(" manySelfRows=").Append(_manySelfRows);
        // Errors from the writer are swallowed so logging never stops frame observation.
        try { _write(text.ToString()); } catch (Exception) { }
    }

    /// <summary>
    /// Only the window counts are cleared; _drawn, _hiddenAt and _lastTotals carry over so edges
    /// and diffs continue across windows.
    /// </summary>
    private void Reset(double now)
    {
        _windowStart = now;
        _frames = _drawnFrames = _hidden = _back = _manySelfRows = _notComposed = 0;
        _gapShort = _gapMid = _gapLong = 0;
        _flashes = _intro = _clears = _topChecks = _topRaised = 0;
        _refTimer = _refPush = _refModules = _refMenu = _refForced = _refSync = 0;
        _hiddenBy.Clear();
    }
}
