/*
 * Picks which example the overlay appearance preview shows; Notice is zero.
 */
namespace GarreRa.Desktop;

internal enum OverlayAppearancePreviewExample
{
    Notice = 0,
    Event,
    Barrage,
}
