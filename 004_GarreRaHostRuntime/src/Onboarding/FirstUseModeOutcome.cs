using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The result of a mode operation: the stored choice it left and the observation reported for it.
/// </summary>
internal sealed record FirstUseModeOutcome(
    [property: JsonRequired] FirstUseModeChoice Choice,
    [property: JsonRequired] FirstUseModeObservation Observation);
