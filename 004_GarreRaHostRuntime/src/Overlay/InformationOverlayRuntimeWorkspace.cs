using System.Collections.Generic;

namespace GarreRa.HostRuntime.Overlay;
public sealed record InformationOverlayRuntimeWorkspace(
    long Revision,
    GarreRa.Core.Overlay.OverlayDisplaySettings Settings,
    IReadOnlyList<GarreRa.Core.Overlay.InformationOverlayLayoutItem> Layout,
    string HotkeyBinding,
    bool HotkeyEnabled,
    GarreRa.HostRuntime.Presence.GameLogSessionSnapshot Session,
    string Language,
    GarreRa.Core.Overlay.OverlayPresetSources Sources = null,
    bool SourcePresetsEnabled = false,
    OverlayTemporarySource TemporarySource = null)
{
    public bool UseRegisteredHotkey { get; init; }

    /// <summary>
    /// Non-null Sources counts as using module sources even when SourcePresetsEnabled is false.
    /// </summary>
    public bool UsesModuleSources => SourcePresetsEnabled || Sources != null;

    /// <summary>
    /// True only when SourcePresetsEnabled is set while Sources is null.
    /// </summary>
    public bool HasInvalidSourceConfiguration => UsesModuleSources && Sources == null;

    public bool IsPresetCorrupt { get; init; }

    public bool HasInvalidConfiguration => IsPresetCorrupt || HasInvalidSourceConfiguration;

    /// <summary>
    /// Where each module of the preset reads from and the rosters read for it, as the host last
    /// read them for the signed-in account; null until they are read.
    /// </summary>
    public InformationOverlayModuleReadResult? Modules { get; init; }
}
