/*
 * Holds the overlay workspace schema version, currently 1, and lists the workspace mutation kinds:
 * saving the active workspace and the preset operations.
 */
namespace GarreRa.HostRuntime.Overlay;

internal static class OverlayWorkspaceSchema
{
    internal const int Version = 1;
}

internal enum OverlayWorkspaceMutationKind
{
    SaveActive,
    ActivatePreset,
    CreatePreset,
    DuplicatePreset,
    RenamePreset,
    DeletePreset,
    ResetPreset,
    ImportPreset,
    ConfigurePresetSources
}
