/*
 * A fixed table of decoration milestones in rising order of required milliseconds, and a lookup of
 * the ids that a given elapsed time reaches.
 */
namespace GarreRa.PrivateAppearances.GaldaLia.Client;

internal static class PetDecorationMilestones
{
    internal sealed record Milestone(
        string Id,
        int KindCode,
        long RequiredMs);

    internal static IReadOnlyList<Milestone> All { get; } = Array.AsReadOnly<Milestone>(
    [
        new("yarn", 2, 0),
        new("bell", 5, 900000),
        new("feather", 4, 2700000),
        new("mouse", 1, 5400000),
        new("box", 3, 10800000),
        new("sisal", 6, 18000000),
        new("hammock", 7, 28800000)
    ]);

    /// <summary>
    /// For example, 3,000,000 gives yarn, bell and feather; a negative value gives none.
    /// </summary>
    internal static string[] Owned(long milliseconds) =>
        All.Where(item => milliseconds >= item.RequiredMs)
            .Select(item => item.Id)
            .ToArray();
}
