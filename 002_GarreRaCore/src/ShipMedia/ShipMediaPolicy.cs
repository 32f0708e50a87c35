/*
 * Limits for ship images are 2,097,152 bytes, 4096 pixels per side, 16 million pixels and 20
 * uploads an hour.
 */
namespace GarreRa.Core.ShipMedia;

public static class ShipMediaPolicy
{
    public const int MaximumImageBytes = 2 * 1024 * 1024;
    public const int MaximumDimension = 4096;
    public const long MaximumPixels = 16_000_000;
    public const int MaximumUploadsPerHour = 20;
}
