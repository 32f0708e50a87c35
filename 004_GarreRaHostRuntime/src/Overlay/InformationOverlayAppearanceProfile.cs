namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// One overlay appearance the catalog offers: its id (a skin name such as "GaldaLia"), the name
/// shown for it, and whether it can be previewed live.
/// </summary>
public sealed record InformationOverlayAppearanceProfile(string Id, string Name, bool IsPreviewAvailable);
