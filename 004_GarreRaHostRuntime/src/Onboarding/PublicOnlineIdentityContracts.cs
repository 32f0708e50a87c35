using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// The local and pending mode choices an online review started from,
/// whether a candidate was started, and the retirement owner.
/// </summary>
internal sealed record FirstUseOnlineOrigin(
    [property: JsonRequired] FirstUseModeChoice Local,
    [property: JsonRequired] FirstUseModeChoice Pending,
    [property: JsonRequired] bool CandidateStarted,
    [property: JsonRequired] FirstUseRetirementOwner Owner)
{
    /// <summary>
    /// Only the pending choice is compared; the local choice plays no part.
    /// </summary>
    internal bool IsFor(FirstUseModeChoice choice) => Pending == choice;
}

/// <summary>One valid renderer-safe complete official version.</summary>
internal sealed record FirstUseInstallSource(
    string Kind,
    string Version);

/// <summary>
/// The already-bounded startup eligibility summary. The reader owns
/// validation, exclusive enum typing, locking, ancestry, and complete
/// file parsing; this value deliberately carries no path or Setup text.
/// </summary>
internal sealed record FirstUseStartupObservation(
    string Eligibility,
    string Reason,
    bool HasProgress);

/// <summary>
/// A redacted, typed observation of the current scoped FENLARIA registration.
/// The strict subkey policy is enforced when this value is maintained
/// by the installed-update registry, before public input can create it.
/// </summary>
internal sealed record FirstUseInstalledObservation(
    GarreRa.HostRuntime.Updates.InstalledUpdateRegistration Registration,
    FirstUseInstallSource? Source);
