/*
 * Calm display setting in which Unset, the zero default, is distinct from Off.
 */
namespace GarreRa.Core.Overlay;

public enum OverlayCalmDisplay
{
    Unset,
    Off,
    On
}
