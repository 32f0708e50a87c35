using System.Text.Json;

namespace GarreRa.HostRuntime.LegacyRelay;

/// <summary>
/// The older account's own profile as the relay keeps it. Profile is present only when State is
/// Ready.
/// </summary>
internal sealed record LegacyRelayProfileReadResult(LegacyRelayAccessState State, JsonElement? Profile = null);
