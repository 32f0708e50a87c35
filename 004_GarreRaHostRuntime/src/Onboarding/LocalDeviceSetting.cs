/*
 * Pairs a state string with an optional reference-type value.
 */
namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalDeviceSetting<T>(string State, T? Value = null) where T : class;
