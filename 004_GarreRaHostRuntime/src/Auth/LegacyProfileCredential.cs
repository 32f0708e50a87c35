/*
 * Carries an account name and password, keeping both out of its string form.
 */
namespace GarreRa.HostRuntime.Auth;

public sealed record LegacyProfileCredential(string AccountName, string Password)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would print the password.
    /// </summary>
    public override string ToString() => "LegacyProfileCredential[REDACTED]";
}
