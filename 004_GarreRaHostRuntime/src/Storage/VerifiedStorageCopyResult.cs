/*
 * Immutable outcome of a verified copy: destination root, file count and total bytes.
 */
namespace GarreRa.HostRuntime.Storage;

public sealed record VerifiedStorageCopyResult(string DestinationRoot, int FileCount, long ByteCount);
