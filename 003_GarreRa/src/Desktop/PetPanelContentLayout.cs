/*
 * Computes fixed offsets for a panel from its size, and derives how many 31-unit member rows and
 * 15-unit location rows fit above Bottom.
 */
namespace GarreRa.Desktop;

/// <summary>
/// Pure geometry for the panel surface; member and location rows are limited
/// to the capacity that fits above the bottom edge.
/// </summary>
internal readonly record struct PetPanelContentLayout(
    float Left, float Width,
    float TitleY, float TitleHeight,
    float MetaY, float RuleY,
    float BodyY, float Bottom,
    bool Compact, bool Stacked)
{
    internal static PetPanelContentLayout Resolve(float width, float height)
    {
        // Invalid sizes give the all-zero default, where Width 0 makes Fits false and both
        // capacities 0.
        if (!float.IsFinite(width) || !float.IsFinite(height) || width <= 0 || height <= 0) return default;
        bool compact = height < 220 || width < 320;
        return new PetPanelContentLayout(
            Left: 20,
            Width: Math.Max(0, width - 40),
            TitleY: 12,
            TitleHeight: 18,
            MetaY: width >= 320 ? 14 : -1,
            RuleY: 34,
            BodyY: 36,
            Bottom: Math.Max(0, height - 20),
            Compact: compact,
            Stacked: width < 360);
    }

    /// <summary>
    /// A row fits when it starts at or below TitleY and ends at or above Bottom.
    /// </summary>
    internal bool Fits(float y, float height) => Width > 0 && y >= TitleY && y + height <= Bottom;
    internal float ServerY => BodyY + (Stacked ? 18 : 0);
    internal float FocusY => BodyY + (Stacked ? 38 : 24);
    internal float LocationsY => FocusY + 20;
    internal bool StackedMembers => false;
    internal float MemberHeight => 31;
    internal float MemberPitch => 35;
    /// <summary>
    /// Counts the first row, then adds one more row for each full 35-unit pitch left. For example,
    /// height 300 gives Bottom 280, and floor((280-36-31)/35)+1 = 7.
    /// </summary>
    internal int MemberCapacity => Math.Max(0, (int)MathF.Floor((Bottom - BodyY - MemberHeight) / MemberPitch) + 1);
    /// <summary>
    /// For example, at height 300 without stacking, LocationsY is 80, giving 1 +
    /// floor((280-80-15)/18) = 11 rows.
    /// </summary>
    internal int LocationCapacity => Fits(LocationsY, 15) ? 1 + Math.Max(0, (int)MathF.Floor((Bottom - LocationsY - 15) / 18)) : 0;
}
