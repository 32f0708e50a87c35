namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>Motion-only projection of the fixed two-row history deck.</summary>
internal readonly record struct EventRow(
    long Id,
    double Y,
    double Opacity);

internal sealed record EventFrame(
    EventRow[] Rows,
    double Height,
    double JoinY,
    double JoinOpacity,
    string Phase);

internal static class EventSequence
{
    internal const double Period = 6.4;
    internal const double RowPitch = 88;
    internal const double SingleHeight = 112;

    /// <summary>
    /// Intentional motion beat: one event holds, the second enters below,
    /// both remain together, the first leaves upward, one row stays.
    /// </summary>
    internal static EventFrame Sample(double seconds)
    {
        seconds = Math.Max(0,
            double.IsFinite(seconds) ? seconds : 0);
        // Each 6.4 s segment moves the ids on by one, so the row kept at the end has the same id
        // as the first row of the next segment.
        long segment = (long)Math.Floor(seconds / Period);
        double phase = seconds - segment * Period;
        long first = segment + 1;
        long second = segment + 2;

        if (phase < 1.6)
        {
            return new(
                [new(first, 0, 1)],
                SingleHeight,
                0,
                0,
                "单事件停留");
        }
        // From 1.6 s to 4.0 s; the enter finishes at 2.03 s, and the rest holds both rows merged.
        if (phase < 4.0)
        {
            // 430 ms enter, no bounce or overshoot.
            double p = LightingTimeline.Smooth((phase - 1.6) / .43);
            // Rises 20 px into its slot while fading in; at p 0.5 Y is 98 and height 156.
            return new(
                [
                    new(first, 0, 1),
                    new(second, RowPitch + 20 * (1 - p), p),
                ],
                SingleHeight + RowPitch * p,
                95.5,
                p,
                p < 1 ? "新事件从下方进入" : "双事件融合展示");
        }
        // From 4.0 s to 4.32 s the old row lifts 8 px and fades while the new one moves from 88 to
        // 0.
        if (phase < 4.32)
        {
            // 320 ms exit while newer row glides up into the retained slot.
            double p = LightingTimeline.Smooth((phase - 4.0) / .32);
            double oldOpacity = 1 - p;
            return new(
                [
                    new(first, -8 * p, oldOpacity),
                    new(second, RowPitch * oldOpacity, 1),
                ],
                SingleHeight + RowPitch * oldOpacity,
                7.5 + RowPitch * oldOpacity,
                oldOpacity,
                "旧事件向上退出 · 新事件归位");
        }
        // Shows the same single row, now under its own id, until the next segment starts over with
        // it as first.
        return new([new(second, 0, 1)], SingleHeight, 0, 0, "保留新事件");
    }
}
