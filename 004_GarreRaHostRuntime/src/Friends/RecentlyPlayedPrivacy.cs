/*
 * Records for reading and writing the recently-played privacy setting. The view always serializes
 * both timestamps, even when null, and a fixed schema version of 1. A write carries the revision
 * it expects.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Friends;

internal sealed record RecentlyPlayedPrivacyView(
    bool Enabled,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    DateTimeOffset? EnabledAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    DateTimeOffset? DisabledAt,
    long Revision)
{
    public int SchemaVersion => 1;
}

internal sealed record RecentlyPlayedPrivacyWrite(
    bool Enabled,
    long ExpectedRevision);
