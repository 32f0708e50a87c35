using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Overlay;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The active overlay workspace in <c>overlay-v2/workspace.json</c> under the data root: render
/// mode, toggle hotkey and display settings, with a revision that counts saves. Fields this
/// version does not know are kept and written back. The legacy <c>overlay.settings</c>,
/// <c>overlay.layout</c> and <c>overlay.presets</c> files are not read; while only they exist the
/// workspace reports "migrationPending".
/// </summary>
internal sealed class OverlayWorkspaceStore : IOverlayWorkspaceInspector
{
    internal const string Folder = "overlay-v2";
    internal const string FileName = "workspace.json";
    internal const string DefaultRenderMode = "auto";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
        MaxDepth = 8,
    };
    private static readonly string[] Legacy = ["overlay.settings", "overlay.layout", "overlay.presets"];
    private readonly string _root;
    private readonly string _path;
    private readonly object _gate = new();

    internal OverlayWorkspaceStore(string root)
    {
        _root = Path.GetFullPath(root);
        _path = Path.Combine(_root, Folder, FileName);
    }

    internal static OverlayWorkspaceReadResult Defaults(string state) =>
        new(state, 0, DefaultRenderMode, new("", false), OverlayDisplaySettings.Default);

    public OverlayWorkspaceReadResult Inspect() => Load();

    /// <summary>
    /// File system failures throw; content that does not parse or validate reads as "corrupt".
    /// </summary>
    internal OverlayWorkspaceReadResult Load()
    {
        lock (_gate) return Read().Result;
    }

    /// <summary>
    /// Saves a new active workspace on top of the one read, only while that is "ready" or
    /// "defaulted" and its revision is <paramref name="expectedRevision"/>; otherwise returns null
    /// and writes nothing.
    /// </summary>
    internal OverlayWorkspaceReadResult? SaveActive(long expectedRevision, Func<OverlayWorkspaceReadResult, OverlayWorkspaceReadResult> change)
    {
        lock (_gate)
        {
            var (current, extra) = Read();
            if (current.StorageState is not ("ready" or "defaulted") || current.Revision != expectedRevision) return null;
            var next = change(current) with { StorageState = "ready", Revision = checked(current.Revision + 1) };
            if (!Valid(next)) throw new FormatException("Invalid overlay workspace.");
            var data = new FileData(OverlayWorkspaceSchema.Version, next.Revision, next.RenderMode, next.Hotkey, next.Settings) { Extra = extra };
            LocalSettingsFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(data, Json));
            return next;
        }
    }

    /// <summary>
    /// Opacity is a fraction; a render mode is 1 to 32 ASCII letters or digits starting with a
    /// letter; an enabled hotkey needs a binding of keys joined by '+', such as "Ctrl+Alt+O".
    /// </summary>
    internal static bool Valid(OverlayWorkspaceReadResult value) =>
        value.Settings is { Opacity: >= 0 and <= 1 } && value.RenderMode is { Length: >= 1 and <= 32 } mode &&
        char.IsAsciiLetter(mode[0]) && mode.All(char.IsAsciiLetterOrDigit) &&
        value.Hotkey is { Binding: { Length: <= 64 } binding } hotkey &&
        binding.All(static c => char.IsAsciiLetterOrDigit(c) || c == '+') &&
        (!hotkey.Enabled || binding.Split('+').All(static key => key.Length > 0));

    private (OverlayWorkspaceReadResult Result, Dictionary<string, JsonElement>? Extra) Read()
    {
        var bytes = LocalSettingsFile.Read(_path);
        if (bytes is null)
            return (Defaults(Legacy.Any(name => File.Exists(Path.Combine(_root, name))) ? "migrationPending" : "defaulted"), null);
        try
        {
            var data = JsonSerializer.Deserialize<FileData>(bytes, Json);
            if (data is null || data.SchemaVersion != OverlayWorkspaceSchema.Version || data.Revision < 1) return (Defaults("corrupt"), null);
            var result = new OverlayWorkspaceReadResult("ready", data.Revision, data.RenderMode, data.Hotkey, data.Settings);
            return Valid(result) ? (result, data.Extra) : (Defaults("corrupt"), null);
        }
        catch (JsonException) { return (Defaults("corrupt"), null); }
    }

    private sealed record FileData(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] long Revision,
        [property: JsonRequired] string RenderMode,
        [property: JsonRequired] OverlayWorkspaceHotkeySnapshot Hotkey,
        [property: JsonRequired] OverlayDisplaySettings Settings)
    {
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
    }
}
