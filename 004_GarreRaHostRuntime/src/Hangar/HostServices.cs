/*
 * Declares the states of the hangar identity guard, the outcomes of hangar publication, and a file
 * picker that is given a locale.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// Matched is 0, so an unset guard state reads as Matched.
/// </summary>
public enum HangarIdentityGuardState
{
    Matched,
    IdentityRejected,
    DocumentUnavailable,
    InvalidObservation,
    AccountChanged,
    Cancelled
}

internal enum HangarPublicationOutcome
{
    Complete,
    Retryable,
    Rejected,
    Unknown
}

public interface ILegacyHangarFilePicker
{
    /// <summary>
    /// Returns null when no string is produced.
    /// </summary>
    Task<string?> PickAsync(string locale, CancellationToken token);
}
