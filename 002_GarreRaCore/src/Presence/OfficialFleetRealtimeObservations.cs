using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.Core.Presence;

/// <summary>Organisation, member tag and membership row that one shared-state write targets.</summary>
public sealed record OfficialFleetRealtimeTarget(
    [property: JsonRequired] string AuthorityNamespace,
    [property: JsonRequired] long OrganizationId,
    [property: JsonRequired] string Sid,
    [property: JsonRequired] string MembershipEpoch)
{
    private const int MaximumAuthorityNamespaceBytes = 256;
    private const string RowEpochPrefix = "fenlaria-observed-membership-row-v1:";

    /// <summary>
    /// Rejects the row unless the epoch round-trips: the prefix, then digits only with no sign or
    /// spaces, a value above zero and no leading zeros. A "fenlaria-observed-membership-row-v1:42" epoch
    /// passes, while ":042" and ":0" endings fail. Sid must be 1 to 10 uppercase ASCII letters or
    /// digits.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        AuthorityNamespace is { Length: > 0 and <= MaximumAuthorityNamespaceBytes } and var ns
        && ns == ns.Trim()
        && !ns.Any(char.IsControl)
        && OrganizationId > 0
        && Sid is { Length: > 0 and <= 10 }
        && Sid.All(static c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
        && MembershipEpoch is { } epoch
        && epoch.StartsWith(RowEpochPrefix, StringComparison.Ordinal)
        && long.TryParse(
            epoch.AsSpan(RowEpochPrefix.Length),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var ordinal)
        && ordinal > 0
        && epoch == RowEpochPrefix + ordinal.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Requested shared-state fields for one target, with revision and operation ids.</summary>
public sealed record OfficialFleetRealtimeChoice(
    [property: JsonRequired] OfficialFleetRealtimeTarget Target,
    [property: JsonRequired] PlayerSharedStateFields Fields,
    [property: JsonRequired] string ExpectedServerRevision,
    [property: JsonRequired] string OperationId,
    // Absent means no member cap. When present it must be a rank from 1 to 4.
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? MaximumRankValue = null)
{
    /// <summary>
    /// Fields may use only the low four flag bits. Both ids take the 32-hex-digit Guid form without
    /// hyphens, and the revision may also be the literal "initial".
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Target is { IsValid: true }
        && ((int)Fields & ~0xF) == 0
        && (ExpectedServerRevision == "initial"
            || Guid.TryParseExact(ExpectedServerRevision, "N", out _))
        && Guid.TryParseExact(OperationId, "N", out _)
        && MaximumRankValue is null or (>= 1 and <= 4);

    /// <summary>
    /// True iff a write with cap <c>next</c> cannot reveal anyone that
    /// cap <c>before</c> kept hidden. An absent <c>before</c> is uncapped, so
    /// every <c>next</c> fits; an absent <c>next</c> widens a capped
    /// <c>before</c> and is rejected.
    /// </summary>
    public static bool AudienceIsSubset(
        int? next,
        int? before) =>
        before is null || (next is not null && next <= before);
}
