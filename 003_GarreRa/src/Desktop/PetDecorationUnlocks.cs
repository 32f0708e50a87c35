/*
 * Works out which pet decorations are unlocked from a saved usage time in milliseconds.
 * FromSavedUsage validates its input and builds a Collection, which turns every milestone row into
 * an Item recording whether it is owned and how much time remains. Owns and Admitted then use
 * those Items to filter a requested list of decoration choices.
 */
using GarreRa.PrivateAppearances.GaldaLia;

namespace GarreRa.Desktop;

/// <summary>
/// Presentation-owned ledger predicates for accessories and hats.
/// </summary>
internal static class PetDecorationUnlocks
{
    internal static Collection FromSavedUsage(long? savedMs, string evidence)
    {
        // Null is accepted and means no usage is known; only negative values are rejected.
        if (savedMs is < 0) throw new ArgumentOutOfRangeException(nameof(savedMs));
        if (string.IsNullOrWhiteSpace(evidence)) throw new ArgumentException("Progress evidence is required", nameof(evidence));
        return new Collection(savedMs, evidence);
    }

    private static readonly (PetDecorationLayout.Kind Kind, long RequiredMs)[] Schedule =
        PetDecorationMilestones.All
            .Select(item => (Kind: (PetDecorationLayout.Kind)item.KindCode, item.RequiredMs))
            .ToArray();

    internal sealed record Item(PetDecorationLayout.Kind Kind, long RequiredMs, bool Owned, long? RemainingMs);

    internal sealed class Collection
    {
        internal long? SavedMs { get; }
        internal string Evidence { get; }
        internal IReadOnlyList<Item> Items { get; }

        internal Collection(long? savedMs, string evidence)
        {
            SavedMs = savedMs;
            Evidence = evidence;
            Items = Array.AsReadOnly(Schedule.Select(row =>
            {
                // A null savedMs makes the lifted comparison false, so only zero-requirement rows
                // are owned.
                var owned = row.RequiredMs == 0 || savedMs >= row.RequiredMs;
                // With a requirement of 5000 and 3000 saved, remaining is 2000; with 7000 saved,
                // Math.Max clamps it to 0.
                long? remaining = row.RequiredMs == 0 ? 0 : savedMs is { } saved ? Math.Max(0, row.RequiredMs - saved) : null;
                return new Item(row.Kind, row.RequiredMs, owned, remaining);
            }).ToArray());
        }

        /// <summary>
        /// None always counts as owned, and a kind with no schedule row is never owned.
        /// </summary>
        internal bool Owns(PetDecorationLayout.Kind kind) =>
            kind == PetDecorationLayout.Kind.None || Items.Any(item => item.Kind == kind && item.Owned);

        /// <summary>
        /// Keeps the intent's order and silently drops choices that are not owned.
        /// </summary>
        internal IReadOnlyList<PetDecorationLayout.Choice> Admitted(IReadOnlyList<PetDecorationLayout.Choice> intent) =>
            Array.AsReadOnly(intent.Where(choice => Owns(choice.Kind)).ToArray());
    }
}
