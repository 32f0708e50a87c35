/*
 * Two decoration density levels, Compact (value 0, the default) and Regular.
 */
namespace GarreRa.Desktop;

internal enum VerdictDecorationDensity
{
    Compact,
    Regular
}
