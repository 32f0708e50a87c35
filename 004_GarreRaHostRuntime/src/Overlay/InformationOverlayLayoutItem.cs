namespace GarreRa.Core.Overlay;

/// <summary>
/// Where one information overlay module sits on the overlay surface, as fractions of the surface:
/// Key names the module ("Notice", "Squads", "Members", "Chat" or "Crosshair"), X and Y its
/// anchored corner, Width and Height its size; the three opacities lie between 0 and 1.
/// </summary>
public sealed record InformationOverlayLayoutItem(
    string Key,
    double X,
    double Y,
    double Width,
    double Height,
    OverlayHorizontalAnchor HorizontalAnchor,
    OverlayVerticalAnchor VerticalAnchor,
    bool IsLocked,
    double TextOpacity,
    double BackgroundOpacity,
    double DecorationOpacity);
