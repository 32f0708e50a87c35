using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;

/// <summary>The group the overlay shows: the viewer's scene preference, its kind, and its chat channel.</summary>
internal sealed record OverlaySceneContext(OverlayScenePreference Preference)
{
    internal OverlaySceneKind Kind { get; init; }
    internal string? ChatChannelId { get; init; }
    internal string? ChatChannelTitle { get; init; }

    /// <summary>A scene read from this machine alone: the preference, with no group channel yet.</summary>
    internal static OverlaySceneContext Local(OverlayScenePreference preference) => new(preference);
}
