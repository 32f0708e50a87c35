using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay workspace as it travels over the bridge: parsing throws
/// <see cref="FormatException"/> or <see cref="JsonException"/> for anything malformed, including
/// fields this version does not know; projecting gives the object a response carries. Enums travel
/// as camel-case names.
/// </summary>
internal static class OverlayWorkspaceWireProjection
{
    private static readonly JsonSerializerOptions Wire = new(OverlayWorkspaceStore.Json)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    internal static OverlayDisplaySettings ParseSettings(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object
            ? value.Deserialize<OverlayDisplaySettings>(Wire) ?? throw new FormatException("Invalid overlay settings.")
            : throw new FormatException("Invalid overlay settings.");

    internal static IReadOnlyList<InformationOverlayLayoutItem> ParseLayout(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(static item => item.ValueKind == JsonValueKind.Object)
            ? value.Deserialize<InformationOverlayLayoutItem[]>(Wire) ?? throw new FormatException("Invalid overlay layout.")
            : throw new FormatException("Invalid overlay layout.");

    internal static OverlayPresetSources ParseSources(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && value.Deserialize<OverlayPresetSources>(Wire) is { IsValid: true } sources
            ? sources : throw new FormatException("Invalid overlay sources.");

    internal static OverlayAppearanceOptions ParseAppearanceOptions(JsonElement value) =>
        OverlayAppearanceOptions.Parse(value.GetRawText());

    internal static OverlayWorkspaceHotkeySnapshot ParseHotkey(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != 2 ||
            value.GetProperty("binding").ValueKind != JsonValueKind.String ||
            value.GetProperty("enabled").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new FormatException("Invalid overlay hotkey.");
        return new(value.GetProperty("binding").GetString()!, value.GetProperty("enabled").GetBoolean());
    }

    /// <summary>
    /// A change kind is the camel-case name of its <see cref="OverlayWorkspaceMutationKind"/>, such
    /// as "activatePreset".
    /// </summary>
    internal static OverlayWorkspaceMutationKind ParseKind(string kind)
    {
        foreach (var value in Enum.GetValues<OverlayWorkspaceMutationKind>())
            if (JsonNamingPolicy.CamelCase.ConvertName(value.ToString()) == kind) return value;
        throw new FormatException("Unknown overlay workspace change.");
    }

    internal static object Project(OverlayWorkspaceReadResult result) => new
    {
        schemaVersion = 1,
        state = result.StorageState,
        revision = result.Revision,
        renderMode = result.RenderMode,
        hotkey = new { binding = result.Hotkey.Binding, enabled = result.Hotkey.Enabled },
        activePresetId = result.ActivePresetId,
        autoSwitchPresetId = result.AutoSwitchPresetId,
        sourcePresetsEnabled = OverlaySourcePresetBuild.Enabled,
        // Serialized with the store's options, so names match what a change sends back.
        presets = JsonSerializer.SerializeToElement(result.Presets, OverlayWorkspaceStore.Json),
    };
}
