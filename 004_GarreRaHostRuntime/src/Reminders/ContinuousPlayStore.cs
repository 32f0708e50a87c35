using System.Text.Json;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Reminders;

/// <summary>
/// Settings in <c>continuous-play.settings.json</c> and the timed session in
/// <c>local-play-session.json</c> under the data root. Missing or unreadable content gives the
/// defaults; file system failures throw.
/// </summary>
internal sealed class ContinuousPlayStore : IContinuousPlayStore
{
    internal const string SettingsFile = "continuous-play.settings.json";
    internal const string StateFile = "local-play-session.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };
    private readonly string _settings;
    private readonly string _state;

    internal ContinuousPlayStore(string root)
    {
        // The root is resolved once, so both files stay where they were first placed.
        var full = Path.GetFullPath(root);
        _settings = Path.Combine(full, SettingsFile);
        _state = Path.Combine(full, StateFile);
    }

    public ContinuousPlaySettings ReadSettings()
    {
        var value = Read<ContinuousPlaySettings>(_settings);
        // Settings that fail IsValid give the defaults.
        return value is { IsValid: true } ? value : new();
    }

    public ContinuousPlayState ReadState()
    {
        var value = Read<ContinuousPlayState>(_state);
        // A negative process id or reminder count gives a fresh session.
        return value is { ProcessId: >= 0, RemindersSent: >= 0 } ? value : new();
    }

    public void SaveSettings(ContinuousPlaySettings value) =>
        LocalSettingsFile.Write(_settings, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    public void SaveState(ContinuousPlayState value) =>
        LocalSettingsFile.Write(_state, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    /// <summary>
    /// Null for a missing file, malformed JSON or a literal null; each caller substitutes its
    /// defaults.
    /// </summary>
    private static T? Read<T>(string path) where T : class
    {
        var bytes = LocalSettingsFile.Read(path);
        if (bytes is null) return null;
        try { return JsonSerializer.Deserialize<T>(bytes, Json); }
        catch (JsonException) { return null; }
    }
}
