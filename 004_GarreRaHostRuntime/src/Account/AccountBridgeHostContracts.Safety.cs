/*
 * Records describing an account's safety state, its sanctions, appeals, restrictions and update
 * time, serialized as JSON that includes a fixed schema version.
 */
using System.Text.Json.Serialization;
using GarreRa.Core.TrustSafety;

namespace GarreRa.HostRuntime.Account;

internal sealed record AccountSafetyView(
    AccountSafetySanction[] Sanctions,
    SanctionAppealRecordContract[] Appeals,
    string[] Restrictions,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Computed rather than stored, so every serialized view reports version 1.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion => 1;
}
internal sealed record AccountSafetySanction(
    string SanctionId,
    string Type,
    string Summary,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? RevokedAt);
