/*
 * Tracks one monitored game session from a stream of reported states. Observe takes the previous
 * record, or null, and returns the next one. A valid running session id starts or continues a
 * session. Any state other than "notRunning" keeps the session. "notRunning" ends it only after
 * ten seconds. Validate applies the same session id limits that Observe uses.
 */
using System;
using System.Linq;

namespace GarreRa.Core.Tools {
public sealed record ExecHangarGameMonitoring(
    Guid Id,
    string SessionId,
    DateTimeOffset StartedAt,
    bool Paused = false,
    DateTimeOffset? MissingSince = null,
    DateTimeOffset? MutedBoundary = null) {
    public void Validate() {
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(SessionId) || SessionId.Length > 100 || SessionId.Any(char.IsControl))
            throw new ArgumentException("Invalid game monitoring session.");
    }

    public static ExecHangarGameMonitoring? Observe(ExecHangarGameMonitoring? current, string state, string? sessionId, DateTimeOffset now) {
        if (state == "running" && !string.IsNullOrWhiteSpace(sessionId) && sessionId.Length <= 100 && !sessionId.Any(char.IsControl)) {
            // A different id, or no current record, starts a new session with a fresh Id, so
            // Paused and MutedBoundary go back to their defaults.
            if (current?.SessionId != sessionId)
                return new(Guid.NewGuid(), sessionId, now);
            return current with { MissingSince = null };
        }
        if (current is null)
            return null;
        if (state != "notRunning")
            return current with { MissingSince = null };
        // A MissingSince later than now is replaced by now, which restarts the window.
        var firstMissing = current.MissingSince is { } value && value <= now ? value : now;
        // For example, first missing at T, a report at T+10s returns null.
        return now - firstMissing >= TimeSpan.FromSeconds(10)
            ? null
            : current with { MissingSince = firstMissing };
    }
}
}
