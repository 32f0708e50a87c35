namespace GarreRa.HostRuntime.Presence;

/// <summary>
/// The gameplay totals stored remotely for one account owner.
/// </summary>
public sealed record GameplayAccountTotal(
    long Revision,
    long PlayTimeSeconds,
    int DownedCount,
    int DeathCount);
