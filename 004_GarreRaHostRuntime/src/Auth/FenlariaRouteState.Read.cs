using System.Text.Json;

namespace GarreRa.HostRuntime.Auth;

internal sealed partial class FenlariaRouteState
{
    /// <summary>
    /// The stored state; no file is the default state. A redirected path throws as writing does;
    /// a damaged file or an unknown mode reads as the default.
    /// </summary>
    private State Read()
    {
        if (Redirected()) throw new IOException("Route state path is redirected.");
        if (!File.Exists(path)) return new State();
        try
        {
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path), Json);
            return state is { FenlariaRouteMode: "auto" or "overseas" } ? state : new State();
        }
        catch (JsonException) { return new State(); }
    }
}
