/*
 * Hold the JSON snapshot shapes for privacy and sharing settings, read and written with
 * System.Text.Json. JsonRequired makes reading fail when a property is absent, though a present
 * null still passes, and JsonIgnore Never keeps nulls in the written output even when the
 * serializer options would drop them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Events;
using FriendSharedFields = GarreRa.Core.Presence.PlayerSharedStateFields;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// Callsign is the only optional property here, so a missing one reads as null, while IdentityStamp
/// must be present even when null.
/// </summary>
internal sealed record FenlariaDisplaySettings(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] long Revision,
    string? Callsign,
    [property: JsonRequired] int Locations,
    [property: JsonRequired] bool CanConfigure,
    [property: JsonRequired] string? IdentityStamp);

internal sealed record GameIdSettingsSnapshot(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] int Locations,
    [property: JsonRequired] bool CanConfigure,
    [property: JsonRequired] string? IdentityStamp);

internal sealed record EventSharingRemoteSnapshot(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] long Revision,
    // required encodes the cache contract; never encodes the outer event contract.
    // Present-null must reach Swift as {"Settings":null}, not as omitted legacy data.
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? OperationId,
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    DateTimeOffset? AppliedAt,
    [property: JsonRequired] bool PublicationEnabled,
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    SharedEventPreferences? Settings);

/// <summary>
/// All three nullable properties are required and always written, so a null Fields stays distinct
/// from an absent one.
/// </summary>
internal sealed record FriendSharingRemoteSnapshot(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] long Revision,
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? OperationId,
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    DateTimeOffset? AppliedAt,
    [property: JsonRequired]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    FriendSharedFields? Fields);

/// <summary>
/// Without JsonRequired, a missing SessionId reads as null and a missing Sequence as 0.
/// </summary>
internal sealed record EventFeedReceipt(string SessionId, long Sequence);
