/*
 * Holds the application support schema version, set to 1, and the stable error code strings for a
 * failed inspection and a failed open.
 */
namespace GarreRa.HostRuntime.Support;

internal static class ApplicationSupportSchema
{
    internal const int Version = 1;
}

internal static class ApplicationSupportStableErrors
{
    internal const string InspectionFailed = "diagnostics.inspection_failed";
    internal const string OpenFailed = "diagnostics.open_failed";
}
