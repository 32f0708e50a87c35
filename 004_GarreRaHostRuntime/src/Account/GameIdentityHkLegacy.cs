/*
 * Defines immutable view records for game-ID settings and for legacy data migration, shaped for
 * System.Text.Json serialization.
 */
using System.Collections.Concurrent;
using GarreRa.HostRuntime.Browser;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Callsign is written to JSON even when it is null, because its ignore condition is Never.
/// </summary>
internal sealed record FenlariaGameIdSettingsView(int SchemaVersion, long Revision,
    int Locations, bool CanConfigure, string IdentityStamp,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Callsign,
    string Mirror);

internal sealed record LegacyMigrationView(bool Available, string State,
    int Friends, int Communities, int Merged, bool RecoveryRequired,
    string LocalData, bool ResultPending)
{
    /// <summary>
    /// A shared default of not available, state "none", zero counts, no recovery, local data
    /// "pending" and no pending result.
    /// </summary>
    internal static LegacyMigrationView Unavailable { get; } = new(
        false, "none", 0, 0, 0, false, "pending", false);

    /// <summary>
    /// A get-only property rather than a constructor parameter, so every instance reports schema
    /// version 1.
    /// </summary>
    public int SchemaVersion => 1;
}
