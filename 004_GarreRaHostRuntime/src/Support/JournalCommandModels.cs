/*
 * Immutable records carry completed-mission data, grouped summaries with fastest times, a
 * stored-record snapshot and the counts from a merge.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// AcceptedAt and the four trailing flags are nullable, so they may stay null, while CompletedAt is
/// always required.
/// </summary>
public sealed record LocalMissionRecord(
    string MissionId,
    string DefinitionId,
    string ContractCode,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset CompletedAt,
    string Source,
    bool? Joined = null,
    bool? Team = null,
    bool? JoinedFromStart = null,
    int? Teammates = null);

/// <summary>
/// JsonIgnore with condition Never makes System.Text.Json write these four properties even when
/// null, overriding a serializer-wide setting that skips null values.
/// </summary>
public sealed record LocalMissionGroup(
    string Key,
    string DefinitionId,
    string ContractCode,
    int Count,
    double? FastestSeconds,
    DateTimeOffset LastCompletedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] double? SoloFastestSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] double? TeamFastestSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] double? JoinedFullFastestSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] double? JoinedPartialFastestSeconds = null);

/// <summary>
/// Dropped defaults to zero when no count is given.
/// </summary>
internal sealed record MissionRecordsSnapshot(LocalMissionRecord[] Records, long Dropped = 0);

public sealed record MissionRecordsMergeResult(int Added, int AlreadyKnown);
