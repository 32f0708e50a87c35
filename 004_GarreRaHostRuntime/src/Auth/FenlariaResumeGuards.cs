/*
 * Pairs a resumable Fenlaria refresh token with a retirement stamp. System.Text.Json
 * deserialization fails unless all four stamp fields are present.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Auth;

internal sealed record FenlariaResumeCredential(
    string AccountKey,
    string RefreshToken,
    FenlariaCredentialRetirementStamp Version);

internal sealed record FenlariaCredentialRetirementStamp(
    [property: JsonRequired] string VaultBinding,
    [property: JsonRequired] string OwnerKey,
    [property: JsonRequired] string EntriesHash,
    [property: JsonRequired] string ActiveEntryHash);
