/*
 * Pairs stage texts with a flag for whether completion is required.
 */
namespace GarreRa.HostRuntime.Achievements;

internal sealed record ContractRequiredStage(string[] Texts, bool RequireCompleted);
