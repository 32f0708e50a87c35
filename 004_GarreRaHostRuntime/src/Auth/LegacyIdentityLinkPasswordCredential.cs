namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The older account's name and password, given once to link that account to the signed-in one.
/// </summary>
public sealed record LegacyIdentityLinkPasswordCredential(string AccountName, string Password)
{
    /// <summary>
    /// Overrides the record's generated ToString so neither value appears in logs.
    /// </summary>
    public override string ToString() => "LegacyIdentityLinkPasswordCredential[REDACTED]";
}
