/*
 * Holds the persisted first-use outcome and retirement records and a source-generated JSON context
 * that writes them with camelCase names and indentation. An owner record identifies one running
 * process by id and start time, and a receipt ties a set of retirement flags to a single pending
 * local choice.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

[JsonSourceGenerationOptions(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase,WriteIndented=true)]
[JsonSerializable(typeof(FirstUseModeChoice))][JsonSerializable(typeof(FirstUseModeOutcome))]
[JsonSerializable(typeof(FirstUseRetirementOwner))][JsonSerializable(typeof(FirstUseRetirementReceipt))]
internal partial class FirstUseOutcomeJsonContext : JsonSerializerContext;

internal sealed record FirstUseRetirementOwner(
    [property: JsonRequired] int ProcessId,
    [property: JsonRequired] DateTimeOffset StartedAt)
{
    /// <summary>
    /// Pairs the process id with its start time in UTC, so a later process reusing the id is not
    /// taken for this one.
    /// </summary>
    internal static FirstUseRetirementOwner Capture()
    {
        using var process = Process.GetCurrentProcess();
        return new FirstUseRetirementOwner(
            Environment.ProcessId,
            new DateTimeOffset(process.StartTime.ToUniversalTime()));
    }

    internal string ReadExit()
    {
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            // Exited when the process has ended, when the id now belongs to a process with another
            // start time, or when no process has the id; unknown when the process cannot be
            // inspected; running otherwise.
            return process.HasExited
                ? "exited"
                : new DateTimeOffset(process.StartTime.ToUniversalTime()) == StartedAt
                ? "running"
                : "exited";
        }
        catch (ArgumentException)
        {
            return "exited";
        }
        catch (InvalidOperationException)
        {
            return "unknown";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "unknown";
        }
        catch (NotSupportedException)
        {
            return "unknown";
        }
    }
}

/// <summary>
/// Every property is JsonRequired, so reading a receipt that lacks any of them fails.
/// </summary>
internal sealed record FirstUseRetirementReceipt(
    [property: JsonRequired] long PendingRevision,
    [property: JsonRequired] string PendingOperationId,
    [property: JsonRequired] DateTimeOffset PendingSavedAt,
    [property: JsonRequired] DateTimeOffset SavedAt,
    [property: JsonRequired] FirstUseRetirementOwner Owner,
    [property: JsonRequired] long SignedOutGeneration,
    [property: JsonRequired] bool RequestsDrained,
    [property: JsonRequired] bool PublicationStopped,
    [property: JsonRequired] bool SessionLoopsStopped,
    [property: JsonRequired] bool BusinessBackgroundStopped)
{
    /// <summary>
    /// Matches only a pending choice in the localPending phase with the same revision, operation id
    /// and saved time.
    /// </summary>
    internal bool IsFor(FirstUseModeChoice pending) => pending.Phase == "localPending"
        && PendingRevision == pending.Revision
        && PendingOperationId == pending.OperationId
        && PendingSavedAt == pending.SavedAt;
}
