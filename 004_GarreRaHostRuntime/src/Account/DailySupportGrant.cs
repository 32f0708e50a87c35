/*
 * Holds an entitlement name together with the time it expires.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Account;

internal sealed record DailySupportGrant(string Entitlement, DateTimeOffset ExpiresAt);
