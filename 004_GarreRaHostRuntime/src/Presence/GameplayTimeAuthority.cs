/*
 * Counts gameplay seconds from a stream of running or stopped observations, alongside records for
 * history eligibility, account continuity, pending resets and imports, and a coded exception. Time
 * is added only between two consecutive observations where the earlier one was running, so callers
 * must keep calling Observe while play continues.
 */
namespace GarreRa.HostRuntime.Presence;

using System;
using GarreRa.Core.Profiles;
using GarreRa.NativeBridge;
using System.Text.Json.Serialization;

public sealed record GameplayHistoryEligibility(string State, DateTimeOffset? ImportedAt = null);
public sealed record GameplayContinuity(BridgeAccountContext Authentication, long Generation, bool OwnerAvailable, string Identity, DateTimeOffset? ConfirmedAt = null, long IdentityRejectionVersion = 0);

internal sealed class GameplayTimeSampleCounter
{
    /// <summary>
    /// Longer gaps are dropped entirely rather than clipped, so a stall adds nothing.
    /// </summary>
    internal static readonly TimeSpan MaximumSampleGap = TimeSpan.FromSeconds(30);
    private DateTimeOffset? _last;
    internal long Seconds { get; private set; }
    /// <summary>
    /// True while a sample is open, that is between a running observation and the next suspend.
    /// </summary>
    internal bool IsRecording => _last is not null;
    internal void Restore(long seconds)
    {
        Suspend();
        // Zeroing before the check leaves a rejected negative total at zero and suspended.
        Seconds = 0;
        if (seconds < 0) throw new ArgumentException("Invalid gameplay total.");
        Seconds = seconds;
    }
    internal void Observe(bool running, DateTimeOffset now)
    {
        var previous = _last; Suspend();
        if (previous is { } value)
        {
            var gap = now - value;
            // Example: samples 12.5 seconds apart add 13, since halves round away from zero; a
            // 31-second or negative gap adds nothing.
            if (gap > TimeSpan.Zero && gap <= MaximumSampleGap) Seconds = checked(Seconds + (long)Math.Round(gap.TotalSeconds, MidpointRounding.AwayFromZero));
        }
        if (running) _last = now;
    }
    internal void Rebase(long seconds)
    {
        if (seconds < Seconds) throw new ArgumentException("Gameplay total cannot decrease.");
        Seconds = seconds;
    }
    internal void Suspend() => _last = null;
}

/// <summary>
/// ExpiresAt is omitted from the JSON when null.
/// </summary>
public sealed record GameplayPendingReset(string OperationId, long ExpectedRevision, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? ExpiresAt = null);
public sealed record GameplayPendingImport(PersonalProfileGameplayStatisticsUpdateRequestContract Update);
public sealed class GameplayTimeException : Exception { public GameplayTimeException(string code) : base(code) => Code = code; public string Code { get; } }
