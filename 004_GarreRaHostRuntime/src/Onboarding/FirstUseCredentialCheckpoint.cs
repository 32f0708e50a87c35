/*
 * Holds the state of a first-use credential retirement: the pending mode choice it belongs to, an
 * owner, a generation, a credential stamp and four completion flags, which IsFor compares with a
 * pending choice.
 */
using System;
using System.Text.Json.Serialization;
using GarreRa.HostRuntime.Auth;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Because every property is JsonRequired, deserialization fails if any field is missing.
/// </summary>
internal sealed record FirstUseCredentialCheckpoint(
    [property: JsonRequired] long PendingRevision,
    [property: JsonRequired] string PendingOperationId,
    [property: JsonRequired] DateTimeOffset PendingSavedAt,
    [property: JsonRequired] DateTimeOffset SavedAt,
    [property: JsonRequired] FirstUseRetirementOwner Owner,
    [property: JsonRequired] long OriginalGeneration,
    [property: JsonRequired] FenlariaCredentialRetirementStamp Credential,
    [property: JsonRequired] bool RequestsDrained,
    [property: JsonRequired] bool PublicationStopped,
    [property: JsonRequired] bool SessionLoopsStopped,
    [property: JsonRequired] bool BusinessBackgroundStopped)
{
    /// <summary>
    /// All four checks must hold, so a choice with a newer revision or another phase does not
    /// match.
    /// </summary>
    internal bool IsFor(FirstUseModeChoice pending)
        => pending.Phase == "localPending"
        && PendingRevision == pending.Revision
        && PendingOperationId == pending.OperationId
        && PendingSavedAt == pending.SavedAt;
}
