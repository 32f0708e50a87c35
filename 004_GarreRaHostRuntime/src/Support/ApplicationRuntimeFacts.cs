/*
 * Immutable record with value equality that bundles the version, data and image-cache paths,
 * whether the cache exists, and the server origin.
 */
namespace GarreRa.HostRuntime.Support;

public sealed record ApplicationRuntimeFacts(
    string ApplicationVersion,
    string DataDirectory,
    string ImageCacheDirectory,
    bool ImageCacheExists,
    string ServerOrigin);
