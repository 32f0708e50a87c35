using GarreRa.Core.Achievements;

namespace GarreRa.HostRuntime.Achievements;

internal static class ContractRequiredStageMatch
{
    extension(ContractAchievementPolicy)
    {
        /// <summary>
        /// An objective text matches a required stage when, with trailing spaces and ASCII or
        /// full-width colons ignored, it equals one of the stage's texts, ignoring case.
        /// </summary>
        internal static bool Matches(ContractRequiredStage stage, string? text) =>
            text is not null && stage.Texts.Any(t => text.TrimEnd(' ', ':', '：').Equals(t, StringComparison.OrdinalIgnoreCase));
    }
}
