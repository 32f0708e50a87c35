namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>Measured single-line text and lock. Both rails share this height.</summary>
internal readonly record struct EventRailTextLayout(
    float TitleWidth,
    float DetailWidth,
    float TitleHeight,
    float DetailHeight,
    bool TimeBelow)
{
    internal float BodyTop => 30 + TitleHeight;

    /// <summary>
    /// Time sits beside the title at 24 unless it wraps below the detail.
    /// </summary>
    internal float TimeTop => TimeBelow
        ? BodyTop + DetailHeight + 8
        : 24;

    /// <summary>
    /// Never shorter than 88; with TitleHeight 20 and DetailHeight 16, BodyTop is 50 and Height is
    /// 86 raised to 88.
    /// </summary>
    internal float Height => Math.Max(
        88,
        BodyTop + DetailHeight + (TimeBelow ? 42 : 20));
}
