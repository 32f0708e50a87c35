namespace GarreRa.HostRuntime.Profiles;

/// <summary>
/// One read of the local personal profile: its revision and its content, null while none was saved.
/// </summary>
internal sealed record LocalProfileSnapshot(
    long Revision,
    LocalProfileContent? Content);
