/*
 * Carries one requested overlay workspace change as a positional record, which gives it
 * value-based equality and init-only properties.
 */
using System.Collections.Generic;
using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Only ExpectedRevision and Kind are required; every other parameter defaults to null, so a caller
/// sets just the fields its change uses.
/// </summary>
internal sealed record OverlayWorkspaceMutation(
    long ExpectedRevision,
    OverlayWorkspaceMutationKind Kind,
    string? PresetId = null,
    string? Name = null,
    OverlayDisplaySettings? Settings = null,
    IReadOnlyList<InformationOverlayLayoutItem>? Layout = null,
    string? RenderMode = null,
    OverlayWorkspaceHotkeySnapshot? Hotkey = null,
    OverlayPresetSources? Sources = null,
    string? ReplaceAutoSwitchPresetId = null,
    OverlayAppearanceOptions? AppearanceOptions = null);
