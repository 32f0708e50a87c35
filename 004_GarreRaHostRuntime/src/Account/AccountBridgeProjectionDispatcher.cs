/*
 * Declares immutable positional records for account bridge state: an identity check, a
 * compatibility view, and an official fleet projection that nests an optional fleet summary and an
 * optional profile read.
 */
using NativeBridge = GarreRa.NativeBridge;
using GarreRa.HostRuntime.OfficialFleet;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Immutable snapshot of the account's identity check; the verified handle lives in
/// AuthoritativeHandle, and DetectedHandle stays null unless a handle was observed. FenlariaBindingState
/// defaults to "unknown".
/// </summary>
internal sealed record AccountBridgeIdentityProjection(
    string State,
    string AuthoritativeHandle,
    bool SensitiveWritesAllowed,
    string? DetectedHandle = null,
    string FenlariaBindingState = "unknown");

/// <summary>
/// Identity and relay states are plain strings, alongside the legacy credential flags, offered
/// action names and an optional legacy account id.
/// </summary>
internal sealed record AccountBridgeCompatibilityProjection(
    string IdentityState,
    string RelayState,
    bool StoredLegacyCredentialAvailable,
    bool LegacyFeaturesAvailable,
    IReadOnlyList<string> AvailableActions,
    string? LegacyAccountId);

/// <summary>
/// The rank name and rank value are each nullable independently, and Profile defaults to null.
/// </summary>
internal sealed record AccountBridgeOfficialFleetSummary(
    string SourceRef,
    string Sid,
    string Name,
    string LogoUrl,
    string? OfficialRankName,
    int? OfficialRankValue,
    OfficialFleetProfile? Profile = null);

/// <summary>
/// Fleet may be null while State and ObservedAtUtc are still set.
/// </summary>
internal sealed record AccountBridgeOfficialFleetProjection(
    string State,
    AccountBridgeOfficialFleetSummary? Fleet,
    string Freshness,
    long? ResourceVersion,
    DateTimeOffset ObservedAtUtc,
    AccountBridgeOfficialFleetProfileRead? ProfileRead = null);

/// <summary>
/// ObservedAtUtc defaults to null when omitted.
/// </summary>
internal sealed record AccountBridgeOfficialFleetProfileRead(
    string State,
    DateTimeOffset? ObservedAtUtc = null);
