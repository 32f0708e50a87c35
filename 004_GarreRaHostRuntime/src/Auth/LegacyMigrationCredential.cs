namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// What a password sign-in to the older account leaves for its migration: the older account's id
/// and the relay token that proves it, valid until ExpiresAt.
/// </summary>
public sealed record LegacyMigrationCredential(string LegacyAccountId, string AccessToken, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Overrides the record's generated ToString so the token never appears in logs.
    /// </summary>
    public override string ToString() => "LegacyMigrationCredential[REDACTED]";
}
