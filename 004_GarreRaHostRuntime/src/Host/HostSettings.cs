namespace GarreRa.HostRuntime.Host;

/// <summary>
/// What the start reads from <c>GARRERA_</c> environment variables: the data root, the game web
/// API base, the relay origin and the bridge pipe name.
/// </summary>
public sealed record HostSettings(string DataRoot, Uri ApiBase, Uri RelayOrigin, string PipeName)
{
    public const string DefaultPipeName = "GarreRa.Bridge";

    public static HostSettings FromEnvironment() => new(
        Read("GARRERA_DATA_ROOT") ?? HostDataRoot.DefaultRoot,
        new Uri(Read("GARRERA_API_BASE") ?? "https://domestic-api.example/"),
        new Uri(Read("GARRERA_RELAY_ORIGIN") ?? "https://relay.service.example/"),
        Read("GARRERA_PIPE_NAME") ?? DefaultPipeName);

    private static string? Read(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
