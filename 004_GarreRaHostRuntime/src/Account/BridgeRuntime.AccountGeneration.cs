/*
 * Record bundling the owning bridge account context, an optional offline revision, a credential
 * retirement stamp, kind, two epoch strings and per-key revision strings.
 */
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed record RemoteImageReadLease(
    BridgeAccountContext Owner,
    long? OfflineRevision,
    FenlariaCredentialRetirementStamp Credential,
    string Kind,
    string Epoch,
    string PublicationEpoch,
    IReadOnlyDictionary<string, string> Revisions
);
