namespace GarreRa.Core.Achievements;

public sealed record HangarAchievementCounts(int TotalShips, int DistinctModels, int PurposeClasses)
{
    /// <summary>
    /// A valid set needs 0 to 10000 ships, no more models than ships, and at most six purpose
    /// classes but never more than models; e.g. 4 ships and 2 models allow up to 2 classes.
    /// </summary>
    public bool IsValid =>
        TotalShips is >= 0 and <= 10000 &&
        DistinctModels >= 0 && DistinctModels <= TotalShips &&
        PurposeClasses >= 0 && PurposeClasses <= Math.Min(6, DistinctModels);

    /// <summary>
    /// Merging two valid counts stays valid, because each field only grows and the bounds grow with
    /// it.
    /// </summary>
    public HangarAchievementCounts Max(HangarAchievementCounts other) => new(
        Math.Max(TotalShips, other.TotalShips),
        Math.Max(DistinctModels, other.DistinctModels),
        Math.Max(PurposeClasses, other.PurposeClasses));
}

public static class HangarAchievementPolicy
{
    public const int Version = 1;
    public static IReadOnlyList<string> Ids { get; } = Array.AsReadOnly(
    [
        "hangar-home",
        "hangar-collection",
        "hangar-paths"
    ]);

    public static IReadOnlyList<int> Thresholds(string id) => id switch
    {
        "hangar-home" => Array.AsReadOnly([1, 3, 5, 10, 20]),
        "hangar-collection" => Array.AsReadOnly([3, 5, 8, 12, 20]),
        "hangar-paths" => Array.AsReadOnly([2, 3, 4, 5, 6]),
        _ => throw new ArgumentException("Unknown achievement series.")
    };

    public static int Progress(string id, HangarAchievementCounts counts) => id switch
    {
        "hangar-home" => counts.TotalShips,
        "hangar-collection" => counts.DistinctModels,
        "hangar-paths" => counts.PurposeClasses,
        _ => throw new ArgumentException("Unknown achievement series.")
    };

    public static string Roman(int rank) => rank switch
    {
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        _ => ""
    };

    public static bool Known(string id) =>
        id == FirstEntryAchievementPolicy.Id || Ids.Contains(id);
}
