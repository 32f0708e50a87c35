namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// The platform environment this host signs in to: production, development or local. It names the
/// token vault file of that environment and the bases of its web API and of the relay. The
/// production API base is the one the route state treats as domestic; a loopback API base is a
/// local environment, any other base a development one.
/// </summary>
internal sealed record FenlariaEnvironmentSettings(string Environment, Uri ApiBase, Uri RelayOrigin)
{
    internal const string Production = "production";
    internal const string Development = "development";
    internal const string Local = "local";
    internal static readonly Uri ProductionApiBase = new("https://domestic-api.example/");

    internal static FenlariaEnvironmentSettings For(Uri apiBase, Uri relayOrigin) => new(
        apiBase.IsLoopback ? Local
            : Uri.Compare(apiBase, ProductionApiBase, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) == 0 ? Production
            : Development,
        WithTrailingSlash(apiBase), relayOrigin);

    /// <summary>
    /// The vault of this environment under the data root; environments never share credentials.
    /// </summary>
    internal string TokenVaultFileName => Environment switch
    {
        Production => "fenlaria-token-vault.json",
        Development => "fenlaria-token-vault.development.json",
        _ => "fenlaria-token-vault.local.json",
    };

    /// <summary>
    /// The WebSocket form of a base: http becomes ws and https wss, with a trailing slash so
    /// relative endpoints resolve under it.
    /// </summary>
    internal static Uri NormalizeWebSocketBase(Uri value)
    {
        var builder = new UriBuilder(WithTrailingSlash(value))
        {
            Scheme = value.Scheme switch { "http" => "ws", "https" => "wss", _ => value.Scheme },
            Port = value.IsDefaultPort ? -1 : value.Port,
        };
        return builder.Uri;
    }

    private static Uri WithTrailingSlash(Uri value) =>
        value.AbsolutePath.EndsWith('/') ? value : new Uri(value.GetLeftPart(UriPartial.Path) + "/");
}
