/*
 * Immutable result records that carry file-scan counts, plus import tallies or the local mission
 * records read.
 */
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Presence;

public sealed record MissionRecordsImportResult(
    int FilesScanned,
    int FilesSkipped,
    int CompletedFound,
    int Added,
    int AlreadyKnown);

internal sealed record MissionArchiveResult(
    LocalMissionRecord[] Records,
    int FilesScanned,
    int FilesSkipped);
