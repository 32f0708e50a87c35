/*
 * Holds one achievement celebration with optional contract, rarity and receipt details. CanPresent
 * decides whether it may be shown. TryAcceptReceipt and MarkPresented delegate to the internal
 * init-only Acceptance and Presented hooks.
 */
using GarreRa.Core.Achievements;

namespace GarreRa.HostRuntime.Achievements;

public sealed record AchievementCelebration(string AchievementId,
    DateTimeOffset EarnedAt,
    long Generation,
    Func<bool> IsCurrent,
    int Rank = 0,
    string DisplayName = null,
    string LocalImagePath = null,
    string Receipt = null) {
    public ContractRecordLines ContractRecord { get; init; }
    public int SummaryCount { get; init; }
    public string RarityTier { get; init; }
    public int? RarityBasisPoints { get; init; }
    internal CelebrationReceiptAcceptance Acceptance { get; init; }
    internal Action Presented { get; init; }

    public bool TryAcceptReceipt()
        => Acceptance?.TryAccept() ?? true;

    public void MarkPresented() {
        // Any exception thrown by the Presented callback is swallowed, so marking does not fail
        // the caller.
        try {
            Presented?.Invoke();
        } catch {
        }
    }

    public bool CanPresent {
        get {
            // Ids known to the hangar, journey or contract policies are always presentable.
            // Otherwise the celebration qualifies only as a summary with a count from 1 to 4096,
            // or as a valid Fenlaria id whose display name is 1 to 160 characters long, not blank,
            // and free of control characters.
            if (!HangarAchievementPolicy.Known(AchievementId)
                && !JourneyAchievementPolicy.IsAward(AchievementId)
                && !ContractAchievementPolicy.IsAward(AchievementId))
                return (AchievementId == "fenlaria-summary"
                        && SummaryCount is >= 1 and <= 4096)
                    || (FenlariaAchievementPresentation.ValidId(AchievementId)
                        && DisplayName is { Length: > 0 and <= 160 }
                        && !string.IsNullOrWhiteSpace(DisplayName)
                        && !DisplayName.Any(char.IsControl));
            return true;
        }
    }
}

internal sealed class CelebrationReceiptAcceptance {
    private Func<bool> accept;
    public CelebrationReceiptAcceptance(Func<bool> accept) => this.accept = accept;
    internal bool TryAccept()
        => accept();
}
