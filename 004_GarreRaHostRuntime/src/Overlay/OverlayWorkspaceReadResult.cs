using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay's toggle hotkey as saved with the workspace.
/// </summary>
internal sealed record OverlayWorkspaceHotkeySnapshot(string Binding, bool Enabled);

/// <summary>
/// The active overlay workspace. StorageState is "ready" for a saved workspace, "defaulted" when
/// nothing is saved, "migrationPending" when only the legacy overlay files exist, and "corrupt"
/// when the saved workspace cannot be used; the last two carry the defaults.
/// </summary>
internal sealed record OverlayWorkspaceReadResult(
    string StorageState,
    long Revision,
    string RenderMode,
    OverlayWorkspaceHotkeySnapshot Hotkey,
    OverlayDisplaySettings Settings);
