/*
 * Chat barrage density levels, with Sparse as the zero default.
 */
namespace GarreRa.Core.Overlay;

public enum OverlayChatBarrageDensity
{
    Sparse,
    Standard,
    Dense
}
