/*
 * Carries one client submission of gameplay statistics as an immutable record: a visibility flag
 * and current counters, plus optional historical totals, an expected revision, operation
 * identifiers and an expiry. The properties are init-only, so values set by the constructor can
 * still be replaced through with expressions or object initializers.
 */
using System;
using System.Text.Json.Serialization;

namespace GarreRa.Core.Profiles;

/// <summary>
/// Explicit request for persisting client gameplay statistics.
/// It is not a visibility update.
/// </summary>
public sealed record PersonalProfileGameplayStatisticsUpdateRequestContract
{
    /// <summary>
    /// Only the first four arguments are required; omitted historical totals default to zero and
    /// the other optional values default to null.
    /// </summary>
    public PersonalProfileGameplayStatisticsUpdateRequestContract(
        bool IsPublic,
        long PlayTimeSeconds,
        int DownedCount,
        int DeathCount,
        long HistoricalPlayTimeSeconds = 0,
        int HistoricalSessionCount = 0,
        int HistoricalIncompleteSessionCount = 0,
        DateTimeOffset? HistoryImportedAt = null,
        long? ExpectedGameplayRevision = null,
        string? ResetOperationId = null,
        string? HistoryImportOperationId = null,
        DateTimeOffset? ExpiresAt = null)
    {
        // Each parameter has the same name as its property, so the this. qualifier is what makes
        // the line target the property; without it, each line would assign a parameter to itself.
        this.IsPublic = IsPublic;
        this.PlayTimeSeconds = PlayTimeSeconds;
        this.DownedCount = DownedCount;
        this.DeathCount = DeathCount;
        this.HistoricalPlayTimeSeconds = HistoricalPlayTimeSeconds;
        this.HistoricalSessionCount = HistoricalSessionCount;
        this.HistoricalIncompleteSessionCount = HistoricalIncompleteSessionCount;
        this.HistoryImportedAt = HistoryImportedAt;
        this.ExpectedGameplayRevision = ExpectedGameplayRevision;
        this.ResetOperationId = ResetOperationId;
        this.HistoryImportOperationId = HistoryImportOperationId;
        this.ExpiresAt = ExpiresAt;
    }

    public bool IsPublic { get; init; }
    public long PlayTimeSeconds { get; init; }
    public int DownedCount { get; init; }
    public int DeathCount { get; init; }
    public long HistoricalPlayTimeSeconds { get; init; }
    public int HistoricalSessionCount { get; init; }
    public int HistoricalIncompleteSessionCount { get; init; }
    public DateTimeOffset? HistoryImportedAt { get; init; }
    public long? ExpectedGameplayRevision { get; init; }
    public string? ResetOperationId { get; init; }
    public string? HistoryImportOperationId { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
