/*
 * Declares immutable records for journaling official role changes: an intent describing the
 * requested action and its expected versions, a record wrapping that intent with identifiers,
 * fingerprints and a phase, and a receipt.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Organizations;

namespace GarreRa.HostRuntime.Communities;

internal sealed record OfficialRoleJournalIntent(
    string SourceRef,
    string ScopeKey,
    string AuthorityBinding,
    string Action,
    long PolicyRevision,
    string RoleKey,
    int? ExpectedPermissionVersion,
    long? ExpectedMetadataRevision,
    OfficialRoleMetadataValue? Metadata,
    IReadOnlyList<OrganizationCapabilityPermission>? Permissions);

internal sealed record OfficialRoleJournalReceipt(long PolicyRevision, long AuditSequence);

/// <summary>
/// Error and Receipt default to null, so a record can be built before any outcome exists.
/// </summary>
internal sealed record OfficialRoleJournalRecord(
    string RequestId,
    string OperationId,
    OfficialRoleJournalIntent Intent,
    string Fingerprint,
    string BridgeFingerprint,
    DateTimeOffset RequestedAt,
    string Phase,
    string? Error = null,
    OfficialRoleJournalReceipt? Receipt = null);
