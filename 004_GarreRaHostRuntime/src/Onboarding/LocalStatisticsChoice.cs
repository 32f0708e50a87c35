/*
 * Positional record with value equality for a local statistics choice; only State must be
 * supplied.
 */
namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalStatisticsChoice(
    string State,
    string? ChoiceKey = null,
    string Consent = "unknown",
    long? SavedSeconds = null,
    bool Recording = false);
