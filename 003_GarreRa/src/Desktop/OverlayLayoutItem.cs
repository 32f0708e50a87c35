using System.Windows.Media;
using GarreRa.Core.Overlay;

namespace GarreRa.Desktop;

/// <summary>
/// One overlay module as the desktop draws it: its key, the title shown on it, its place and size
/// as fractions of the surface, its tint, and the anchors, lock and opacities of the workspace's
/// layout item.
/// </summary>
internal sealed record OverlayLayoutItem(
    string Key,
    string Title,
    double X,
    double Y,
    double Width,
    double Height,
    Brush Tint,
    OverlayHorizontalAnchor HorizontalAnchor = OverlayHorizontalAnchor.Left,
    OverlayVerticalAnchor VerticalAnchor = OverlayVerticalAnchor.Top,
    bool IsLocked = false,
    double TextOpacity = 1,
    double BackgroundOpacity = 1,
    double DecorationOpacity = 1);
