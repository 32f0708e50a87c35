using System.Reflection;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Names this client and its version on every relay request.
/// </summary>
internal static class RelayClientVersion
{
    internal const string Header = "X-GarreRa-Client";
    /// <summary>
    /// Build metadata after '+' is dropped, so "1.2.3+abc" gives "GarreRa/1.2.3"; otherwise the
    /// assembly version, then "0".
    /// </summary>
    internal static readonly string Value = "GarreRa/" + (typeof(RelayClientVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(RelayClientVersion).Assembly.GetName().Version?.ToString() ?? "0");

    internal static void Apply(HttpClient client)
    {
        // Removed first, so repeated calls leave a single value.
        client.DefaultRequestHeaders.Remove(Header);
        client.DefaultRequestHeaders.TryAddWithoutValidation(Header, Value);
    }
}
