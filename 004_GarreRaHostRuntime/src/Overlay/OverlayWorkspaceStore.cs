using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Overlay;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay workspace in <c>overlay-v2/workspace.json</c> under the data root: render mode,
/// toggle hotkey, the presets and which one is active, with a revision that counts saves. Fields
/// this version does not know are kept and written back. The legacy <c>overlay.settings</c>,
/// <c>overlay.layout</c> and <c>overlay.presets</c> files are not read; while only they exist the
/// workspace reports "migrationPending".
/// </summary>
internal sealed class OverlayWorkspaceStore : IOverlayWorkspaceInspector, IOverlayWorkspaceStore
{
    internal const string Folder = "overlay-v2";
    internal const string FileName = "workspace.json";
    internal const string DefaultRenderMode = "auto";
    internal const string DefaultPresetId = "default";
    internal const string DefaultPresetName = "Default";
    internal const int MaximumPresets = 32;
    internal const int MaximumLayoutItems = 8;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false), new AppearanceOptionsConverter() },
        MaxDepth = 16,
    };
    private static readonly string[] Legacy = ["overlay.settings", "overlay.layout", "overlay.presets"];
    private static readonly string[] LayoutKeys = ["Notice", "Squads", "Members", "Chat", "Crosshair"];
    private readonly string _root;
    private readonly string _path;
    private readonly object _gate = new();

    internal OverlayWorkspaceStore(string root)
    {
        _root = Path.GetFullPath(root);
        _path = Path.Combine(_root, Folder, FileName);
    }

    internal static OverlayWorkspacePreset DefaultPreset(string id, string name) =>
        new(id, name, OverlayDisplaySettings.Default, [], OverlayPresetSources.Default, OverlayAppearanceOptions.Empty);

    internal static OverlayWorkspaceReadResult Defaults(string state) =>
        new(state, 0, DefaultRenderMode, new("", false), DefaultPresetId, [DefaultPreset(DefaultPresetId, DefaultPresetName)]);

    public OverlayWorkspaceReadResult Inspect() => Load();

    /// <summary>
    /// File system failures throw; content that does not parse or validate reads as "corrupt".
    /// </summary>
    public OverlayWorkspaceReadResult Load()
    {
        lock (_gate) return Read().Result;
    }

    /// <summary>
    /// Applies one change on top of the workspace read, only while that is "ready" or "defaulted"
    /// and its revision is the mutation's expected one, and saves it at the next revision. A
    /// workspace that cannot be used throws <see cref="OverlayWorkspaceRepairException"/>, another
    /// revision <see cref="OverlayWorkspaceConflictException"/>, a preset that is not there
    /// <see cref="OverlayWorkspacePresetException"/>, a malformed change <see cref="FormatException"/>;
    /// when <paramref name="isCurrent"/> turns false before the write nothing is written and the
    /// change is cancelled.
    /// </summary>
    public OverlayWorkspaceReadResult Apply(OverlayWorkspaceMutation mutation, Func<bool>? isCurrent = null)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        lock (_gate)
        {
            var (current, extra) = Read();
            if (current.StorageState is not ("ready" or "defaulted")) throw new OverlayWorkspaceRepairException();
            if (current.Revision != mutation.ExpectedRevision) throw new OverlayWorkspaceConflictException();
            var next = Change(current, mutation) with { StorageState = "ready", Revision = checked(current.Revision + 1) };
            if (!Valid(next)) throw new FormatException("Invalid overlay workspace.");
            if (isCurrent is not null && !isCurrent()) throw new OperationCanceledException("The overlay workspace change is no longer current.");
            var data = new FileData(OverlayWorkspaceSchema.Version, next.Revision, next.RenderMode, next.Hotkey,
                next.ActivePresetId, next.AutoSwitchPresetId, [.. next.Presets]) { Extra = extra };
            LocalSettingsFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(data, Json));
            return next;
        }
    }

    private static OverlayWorkspaceReadResult Change(OverlayWorkspaceReadResult current, OverlayWorkspaceMutation m)
    {
        // Each kind takes exactly the fields it names; anything else is a malformed change.
        var given = new (string Name, bool Set)[]
        {
            ("presetId", m.PresetId is not null), ("name", m.Name is not null), ("settings", m.Settings is not null),
            ("layout", m.Layout is not null), ("renderMode", m.RenderMode is not null), ("hotkey", m.Hotkey is not null),
            ("sources", m.Sources is not null), ("appearanceOptions", m.AppearanceOptions is not null),
        }.Where(static field => field.Set).Select(static field => field.Name).ToArray();
        var (required, optional) = m.Kind switch
        {
            OverlayWorkspaceMutationKind.SaveActive => (Array.Empty<string>(), new[] { "settings", "layout", "renderMode", "hotkey", "appearanceOptions" }),
            OverlayWorkspaceMutationKind.ActivatePreset or OverlayWorkspaceMutationKind.DeletePreset
                or OverlayWorkspaceMutationKind.ResetPreset => (["presetId"], []),
            OverlayWorkspaceMutationKind.CreatePreset => (["name"], ["settings", "layout", "sources", "appearanceOptions"]),
            OverlayWorkspaceMutationKind.DuplicatePreset or OverlayWorkspaceMutationKind.RenamePreset => (["presetId", "name"], []),
            OverlayWorkspaceMutationKind.ImportPreset => (["name", "settings", "layout"], ["sources", "appearanceOptions"]),
            OverlayWorkspaceMutationKind.ConfigurePresetSources => (new[] { "presetId", "sources" }, Array.Empty<string>()),
            _ => throw new FormatException("Unknown overlay workspace change."),
        };
        if (required.Any(name => !given.Contains(name)) || given.Any(name => !required.Contains(name) && !optional.Contains(name)) ||
            (m.Kind == OverlayWorkspaceMutationKind.SaveActive && given.Length == 0 && m.ReplaceAutoSwitchPresetId is null) ||
            (m.Sources is not null && !OverlaySourcePresetBuild.Enabled))
            throw new FormatException("Invalid overlay workspace change.");
        if (m.Layout is not null) ValidateLayout(m.Layout);

        var presets = current.Presets.ToList();
        int Index(string id) => presets.FindIndex(preset => preset.Id == id) is >= 0 and var index
            ? index : throw new OverlayWorkspacePresetException();
        var next = current;
        switch (m.Kind)
        {
            case OverlayWorkspaceMutationKind.SaveActive:
            {
                var index = Index(current.ActivePresetId);
                var preset = presets[index];
                presets[index] = preset with
                {
                    Settings = m.Settings ?? preset.Settings,
                    Layout = m.Layout ?? preset.Layout,
                    AppearanceOptions = m.AppearanceOptions ?? preset.AppearanceOptions,
                };
                next = current with { RenderMode = m.RenderMode ?? current.RenderMode, Hotkey = m.Hotkey ?? current.Hotkey };
                break;
            }
            case OverlayWorkspaceMutationKind.ActivatePreset:
                next = current with { ActivePresetId = presets[Index(m.PresetId!)].Id };
                break;
            case OverlayWorkspaceMutationKind.CreatePreset:
            case OverlayWorkspaceMutationKind.ImportPreset:
            {
                var preset = DefaultPreset(NewId(), m.Name!);
                presets.Add(preset with
                {
                    Settings = m.Settings ?? preset.Settings,
                    Layout = m.Layout ?? preset.Layout,
                    Sources = m.Sources ?? preset.Sources,
                    AppearanceOptions = m.AppearanceOptions ?? preset.AppearanceOptions,
                });
                break;
            }
            case OverlayWorkspaceMutationKind.DuplicatePreset:
                presets.Add(presets[Index(m.PresetId!)] with { Id = NewId(), Name = m.Name! });
                break;
            case OverlayWorkspaceMutationKind.RenamePreset:
                presets[Index(m.PresetId!)] = presets[Index(m.PresetId!)] with { Name = m.Name! };
                break;
            case OverlayWorkspaceMutationKind.ResetPreset:
            {
                var preset = presets[Index(m.PresetId!)];
                presets[Index(m.PresetId!)] = DefaultPreset(preset.Id, preset.Name);
                break;
            }
            case OverlayWorkspaceMutationKind.ConfigurePresetSources:
                presets[Index(m.PresetId!)] = presets[Index(m.PresetId!)] with { Sources = m.Sources! };
                break;
            case OverlayWorkspaceMutationKind.DeletePreset:
            {
                // The last preset stays; deleting the active one makes the first remaining one
                // active, and an automatic switch to it is dropped unless the change names another.
                var index = Index(m.PresetId!);
                if (presets.Count == 1) throw new OverlayWorkspacePresetException();
                presets.RemoveAt(index);
                next = current with
                {
                    ActivePresetId = current.ActivePresetId == m.PresetId ? presets[0].Id : current.ActivePresetId,
                    AutoSwitchPresetId = current.AutoSwitchPresetId == m.PresetId ? null : current.AutoSwitchPresetId,
                };
                break;
            }
        }
        next = next with { Presets = presets };
        if (m.ReplaceAutoSwitchPresetId is { } autoSwitch)
        {
            if (!presets.Any(preset => preset.Id == autoSwitch)) throw new OverlayWorkspacePresetException();
            next = next with { AutoSwitchPresetId = autoSwitch };
        }
        if (next.Presets.Count > MaximumPresets) throw new FormatException("Too many overlay presets.");
        return next;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// One to eight modules, each key once and one of the known modules; positions lie between 0
    /// and 0.95, sizes between 0.05 and 1 and opacities between 0 and 1 (bounds included, NaN and
    /// infinities refused). Returns copies; a layout that breaks a rule throws
    /// <see cref="FormatException"/>.
    /// </summary>
    internal static IReadOnlyList<InformationOverlayLayoutItem> ValidateLayout(IReadOnlyList<InformationOverlayLayoutItem> layout)
    {
        static bool Range(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
        if (layout is null || layout.Count is < 1 or > MaximumLayoutItems || layout.Any(static item => item is null) ||
            layout.Select(static item => item.Key).Distinct(StringComparer.Ordinal).Count() != layout.Count ||
            layout.Any(static item => !LayoutKeys.Contains(item.Key, StringComparer.Ordinal) ||
                !Enum.IsDefined(item.HorizontalAnchor) || !Enum.IsDefined(item.VerticalAnchor) ||
                !Range(item.X, 0, 0.95) || !Range(item.Y, 0, 0.95) || !Range(item.Width, 0.05, 1) || !Range(item.Height, 0.05, 1) ||
                !Range(item.TextOpacity, 0, 1) || !Range(item.BackgroundOpacity, 0, 1) || !Range(item.DecorationOpacity, 0, 1)))
            throw new FormatException("Invalid overlay layout.");
        return layout.Select(static item => item with { }).ToArray();
    }

    /// <summary>
    /// Opacity is a fraction; a render mode is 1 to 32 ASCII letters or digits starting with a
    /// letter; an enabled hotkey needs a binding of keys joined by '+', such as "Ctrl+Alt+O". There
    /// are 1 to 32 presets with distinct ids of 1 to 64 ASCII letters, digits, '-' or '_' and names
    /// of 1 to 64 characters without control characters; the active preset and the one switched to
    /// automatically are among them; a saved layout is empty or a valid layout.
    /// </summary>
    internal static bool Valid(OverlayWorkspaceReadResult value) =>
        value.RenderMode is { Length: >= 1 and <= 32 } mode && char.IsAsciiLetter(mode[0]) && mode.All(char.IsAsciiLetterOrDigit) &&
        value.Hotkey is { Binding: { Length: <= 64 } binding } hotkey &&
        binding.All(static c => char.IsAsciiLetterOrDigit(c) || c == '+') &&
        (!hotkey.Enabled || binding.Split('+').All(static key => key.Length > 0)) &&
        value.Presets is { Count: >= 1 and <= MaximumPresets } presets && presets.All(Valid) &&
        presets.Select(static preset => preset.Id).Distinct(StringComparer.Ordinal).Count() == presets.Count &&
        presets.Any(preset => preset.Id == value.ActivePresetId) &&
        (value.AutoSwitchPresetId is null || presets.Any(preset => preset.Id == value.AutoSwitchPresetId));

    private static bool Valid(OverlayWorkspacePreset preset)
    {
        if (preset is null || preset.Id is not { Length: >= 1 and <= 64 } id || !id.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ||
            preset.Name is not { Length: >= 1 and <= 64 } name || name.Any(char.IsControl) || string.IsNullOrWhiteSpace(name) ||
            preset.Settings is not { Opacity: >= 0 and <= 1 } || preset.Sources is not { IsValid: true } ||
            preset.AppearanceOptions is null || preset.Layout is null)
            return false;
        if (preset.Layout.Count == 0) return true;
        try { ValidateLayout(preset.Layout); return true; }
        catch (FormatException) { return false; }
    }

    private (OverlayWorkspaceReadResult Result, Dictionary<string, JsonElement>? Extra) Read()
    {
        var bytes = LocalSettingsFile.Read(_path);
        if (bytes is null)
            return (Defaults(Legacy.Any(name => File.Exists(Path.Combine(_root, name))) ? "migrationPending" : "defaulted"), null);
        try
        {
            var data = JsonSerializer.Deserialize<FileData>(bytes, Json);
            if (data is null || data.SchemaVersion != OverlayWorkspaceSchema.Version || data.Revision < 1) return (Defaults("corrupt"), null);
            var result = new OverlayWorkspaceReadResult("ready", data.Revision, data.RenderMode, data.Hotkey,
                data.ActivePresetId, data.Presets, data.AutoSwitchPresetId);
            return Valid(result) ? (result, data.Extra) : (Defaults("corrupt"), null);
        }
        catch (Exception error) when (error is JsonException or FormatException) { return (Defaults("corrupt"), null); }
    }

    private sealed record FileData(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] long Revision,
        [property: JsonRequired] string RenderMode,
        [property: JsonRequired] OverlayWorkspaceHotkeySnapshot Hotkey,
        [property: JsonRequired] string ActivePresetId,
        string? AutoSwitchPresetId,
        [property: JsonRequired] OverlayWorkspacePreset[] Presets)
    {
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; init; }
    }

    /// <summary>Appearance options travel as their own JSON object.</summary>
    private sealed class AppearanceOptionsConverter : JsonConverter<OverlayAppearanceOptions>
    {
        public override OverlayAppearanceOptions Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            return OverlayAppearanceOptions.Parse(document.RootElement.GetRawText());
        }

        public override void Write(Utf8JsonWriter writer, OverlayAppearanceOptions value, JsonSerializerOptions options) =>
            value.ToElement().WriteTo(writer);
    }
}

/// <summary>The saved workspace cannot be used until it is repaired or migrated.</summary>
internal sealed class OverlayWorkspaceRepairException : Exception;

/// <summary>The workspace was saved by someone else since it was read.</summary>
internal sealed class OverlayWorkspaceConflictException : Exception;

/// <summary>The change names a preset that is not there, or would leave no preset.</summary>
internal sealed class OverlayWorkspacePresetException : Exception;
