namespace GarreRa.HostRuntime.Profiles;

/// <summary>
/// A refused local profile operation; the code (profile_local.*) is also the message.
/// </summary>
internal sealed class LocalProfileException(string code) : Exception(code)
{
    internal string Code { get; } = code;
}
