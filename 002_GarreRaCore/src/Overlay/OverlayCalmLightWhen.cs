/*
 * Calm light condition: Relevant, the zero default, or Any.
 */
namespace GarreRa.Core.Overlay;

public enum OverlayCalmLightWhen
{
    Relevant,
    Any
}
