/*
 * Immutable records that System.Text.Json writes and reads for realtime fleet presence: a consent,
 * the context that wraps it, and member rows built from state, value and confidence cells.
 */
using System.Text.Json.Serialization;
using GarreRa.Core.Presence;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// When MaximumRankValue is null it is left out of the written JSON, and strict number handling
/// rejects a quoted value such as "5" when reading.
/// </summary>
internal sealed record OfficialRealtimeConsentWire(
    string OwnerSubject,
    OfficialFleetRealtimeTarget Target,
    PlayerSharedStateFields Fields,
    string Revision,
    string OperationId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    int? MaximumRankValue = null);

/// <summary>
/// AudienceRankSupported defaults to false, so a payload that lacks it reads as unsupported.
/// </summary>
internal sealed record OfficialRealtimeContextWire(
    int SchemaVersion,
    string SourceRef,
    OfficialFleetRealtimeTarget Target,
    OfficialRealtimeConsentWire Consent,
    string ExpectedRevision,
    bool WritesAvailable,
    bool AudienceRankSupported = false);

internal sealed record OfficialRealtimeCellWire(string State, string Value, string Confidence);

internal sealed record OfficialRealtimeMemberWire(
    string OwnerBusinessSubjectId,
    string Presence,
    OfficialRealtimeCellWire Server,
    OfficialRealtimeCellWire Ship,
    OfficialRealtimeCellWire Location,
    bool ArrivalPending,
    string ArrivalTargetCode,
    string? ServerRegion = null,
    bool? HasServerSession = null,
    string? LocationHiddenReason = null,
    string? LastOnlineHour = null);
