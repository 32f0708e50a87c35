namespace GarreRa.HostRuntime.Host;

/// <summary>
/// What the start reads from <c>GARRERA_</c> environment variables: the data root, the game web
/// API base, the relay origin, the bridge pipe name, the program that opens web pages
/// (GARRERA_BROWSER; the system's default when unset) and the RSI profile settings page that the
/// game identity check sends the player to (GARRERA_RSI_PROFILE_URL), and the address of the
/// application update manifest (GARRERA_UPDATE_MANIFEST; no update check without one) and the
/// installed front end's executable that an update closes and starts again
/// (GARRERA_CLIENT_EXECUTABLE; no install without one). A caller that embeds the host
/// may instead give <see cref="OpenUrl"/>, which then opens every page.
/// </summary>
public sealed record HostSettings(string DataRoot, Uri ApiBase, Uri RelayOrigin, string PipeName)
{
    public const string DefaultPipeName = "GarreRa.Bridge";

    public string? BrowserCommand { get; init; }
    public Action<Uri>? OpenUrl { get; init; }
    public Uri RsiProfileUrl { get; init; } = new(Account.RsiAvatarImage.ProfileSettingsUrl);
    public Uri? UpdateManifest { get; init; }
    public string? ClientExecutable { get; init; }

    public static HostSettings FromEnvironment() => new(
        Read("GARRERA_DATA_ROOT") ?? HostDataRoot.DefaultRoot,
        new Uri(Read("GARRERA_API_BASE") ?? "https://domestic-api.example/"),
        new Uri(Read("GARRERA_RELAY_ORIGIN") ?? "https://relay.service.example/"),
        Read("GARRERA_PIPE_NAME") ?? DefaultPipeName)
    {
        BrowserCommand = Read("GARRERA_BROWSER"),
        RsiProfileUrl = new Uri(Read("GARRERA_RSI_PROFILE_URL") ?? Account.RsiAvatarImage.ProfileSettingsUrl),
        UpdateManifest = Read("GARRERA_UPDATE_MANIFEST") is { } manifest ? new Uri(manifest) : null,
        ClientExecutable = Read("GARRERA_CLIENT_EXECUTABLE"),
    };

    private static string? Read(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
