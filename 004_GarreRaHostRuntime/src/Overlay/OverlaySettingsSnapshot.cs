using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// The overlay's device settings as one snapshot: render mode, toggle hotkey and display settings.
/// </summary>
internal sealed record OverlaySettingsSnapshot(string RenderMode, OverlayWorkspaceHotkeySnapshot Hotkey, OverlayDisplaySettings Settings);

/// <summary>
/// StorageState uses the workspace's states: "ready", "defaulted", "migrationPending", "corrupt".
/// </summary>
internal sealed record OverlaySettingsReadResult(OverlaySettingsSnapshot Snapshot, string StorageState);
