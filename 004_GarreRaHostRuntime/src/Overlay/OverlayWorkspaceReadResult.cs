using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay's toggle hotkey as saved with the workspace.
/// </summary>
internal sealed record OverlayWorkspaceHotkeySnapshot(string Binding, bool Enabled);

/// <summary>
/// One overlay preset: its display settings, module layout (empty leaves the modules where the
/// desktop puts them), sources and appearance options.
/// </summary>
internal sealed record OverlayWorkspacePreset(
    string Id,
    string Name,
    OverlayDisplaySettings Settings,
    IReadOnlyList<InformationOverlayLayoutItem> Layout,
    OverlayPresetSources Sources,
    OverlayAppearanceOptions AppearanceOptions);

/// <summary>
/// The overlay workspace: render mode and toggle hotkey of this device, the presets, the active
/// one and the one the overlay switches to by itself (if any). StorageState is "ready" for a saved
/// workspace, "defaulted" when nothing is saved, "migrationPending" when only the legacy overlay
/// files exist, and "corrupt" when the saved workspace cannot be used; the last two carry the
/// defaults.
/// </summary>
internal sealed record OverlayWorkspaceReadResult(
    string StorageState,
    long Revision,
    string RenderMode,
    OverlayWorkspaceHotkeySnapshot Hotkey,
    string ActivePresetId,
    IReadOnlyList<OverlayWorkspacePreset> Presets,
    string? AutoSwitchPresetId = null)
{
    internal OverlayWorkspacePreset Active => Presets.Single(preset => preset.Id == ActivePresetId);

    /// <summary>The active preset's display settings.</summary>
    internal OverlayDisplaySettings Settings => Active.Settings;
}
