/*
 * Immutable records describing local gameplay time, a history import's progress and outcome, and a
 * reset; only State is required, and the rest default to null, zero, false or "unknown".
 */
using System;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalGameplayTimeView(
    string State,
    string? SourceKey = null,
    string Consent = "unknown",
    long? Seconds = null,
    long? SavedSeconds = null,
    bool Recording = false,
    string? Error = null);

/// <summary>
/// Both progress pairs default to zero, so computing a fraction needs a zero-total check.
/// </summary>
internal sealed record LocalHistoryImport(
    string State,
    string? ScanId = null,
    string? Phase = null,
    int ProcessedFiles = 0,
    int TotalFiles = 0,
    long ReadBytes = 0,
    long TotalBytes = 0,
    string? PreviewId = null,
    long? Seconds = null,
    int Sessions = 0,
    int IncompleteSessions = 0,
    int SkippedFiles = 0,
    long? ImportedSeconds = null,
    DateTimeOffset? ImportedAt = null);

internal sealed record LocalResetView(
    string State,
    string? ResetId = null,
    long? Seconds = null,
    long? HistoricalSeconds = null);
