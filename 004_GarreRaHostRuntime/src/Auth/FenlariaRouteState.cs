/*
 * Persists the user's route mode and the time of a domestic login failure in a JSON file, and
 * tracks in memory which region route is active and why. StartupFallback records the mode seen at
 * startup, so Inspect can report that a restart is required once the saved mode differs. The route
 * members take one shared lock around file and field access.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Auth;

internal sealed partial class FenlariaRouteState(string path, Func<DateTimeOffset>? clock = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private DateTimeOffset Now => (clock ?? (() => DateTimeOffset.UtcNow))();
    private readonly object _gate = new();
    private string _startupMode = "auto";
    private bool _domestic;
    private string? _reason;
    internal bool IsDomestic { get { lock (_gate) return _domestic; } }
    private sealed record State(string FenlariaRouteMode = "auto", DateTimeOffset? DomesticLoginFailedAt = null);
    internal sealed record Projection(
        string Mode,
        string Active,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Reason,
        bool RestartRequired);
    /// <summary>
    /// The path counts as redirected when the file itself or its parent directory is a reparse
    /// point. A missing file or directory does not count.
    /// </summary>
    private bool Redirected()
    {
        var directory = Path.GetDirectoryName(path);
        return File.Exists(path) && new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)
            || directory is not null && Directory.Exists(directory)
                && new DirectoryInfo(directory).Attributes.HasFlag(FileAttributes.ReparsePoint);
    }
    private void Write(State state)
    {
        if (Redirected()) throw new IOException("Route state path is redirected.");
        // The default state is stored as no file at all: a mode of auto with no failure time
        // deletes the file.
        if (state == new State()) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (Redirected()) throw new IOException("Route state path is redirected.");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a uniquely named temporary file and moving it over the target keeps readers
        // from seeing a partial file. The finally removes the temporary file if the write or the
        // move fails.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(state, Json)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal string? StartupFallback(bool automaticRouting)
    {
        lock (_gate)
        {
            var state = Read(); _startupMode = state.FenlariaRouteMode;
            // A failure time in the future or at least 24 hours old is cleared. For example, a
            // failure 25 hours ago no longer forces the fallback.
            if (state.DomesticLoginFailedAt is { } failed && (failed > Now || Now - failed >= TimeSpan.FromHours(24)))
                TryWrite(state = state with { DomesticLoginFailedAt = null });
            // Without automatic routing there is no fallback. Otherwise a saved overseas mode wins
            // over a remembered login failure.
            return !automaticRouting ? null
                : state.FenlariaRouteMode == "overseas" ? "user-overseas"
                : state.DomesticLoginFailedAt is null ? null : "fallback-login";
        }
    }
    internal void SetActive(FenlariaRegionRoute route)
    {
        lock (_gate)
        {
            _domestic = route.ApiBaseUri.Host.Equals("domestic-api.example", StringComparison.OrdinalIgnoreCase);
            _reason = route.Source switch
            {
                "fallback-preflight" => "domesticUnavailable",
                "fallback-login" => "domesticLoginFailed",
                "user-overseas" => "userOverseas",
                _ => null
            };
        }
    }
    internal Projection Inspect()
    {
        lock (_gate) { var mode = Read().FenlariaRouteMode;
            return new(mode, _domestic ? "domestic" : "overseas", _reason, mode != _startupMode); }
    }
    internal Projection SaveMode(string mode)
    {
        if (mode is not ("auto" or "overseas")) throw new ArgumentException("Invalid route mode.");
        lock (_gate) { Write(Read() with { FenlariaRouteMode = mode }); return Inspect(); }
    }
    internal void LoginNetworkFailed()
    {
        // Only a failure on the active domestic route is recorded.
        lock (_gate) if (_domestic) TryWrite(Read() with { DomesticLoginFailedAt = Now });
    }
    internal void LoginSucceeded()
    {
        // A success on the overseas route clears the failure time, so the next StartupFallback
        // gives no login fallback.
        lock (_gate) if (!_domestic) TryWrite(Read() with { DomesticLoginFailedAt = null });
    }
    private void TryWrite(State state)
    {
        try { Write(state); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Write failures only produce a diagnostic, so routing goes on without persistence.
            FenlariaRegionDiagnostics.Write("failure=route-state-write");
        }
    }
}
