/*
 * Defines the persisted first-use onboarding snapshot and an identity-proof record, and validates
 * snapshots so that no field contradicts another. Check runs its rules in order: revision and
 * emptiness, per-profile checks that build the id set, the active-profile lookup, source
 * validation given those ids, deferral rules, then progress coherence. Every failed rule throws
 * LocalFirstUseException with the same code "firstUse.invalid_state", so callers cannot tell which
 * rule failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record LocalFirstUseSnapshot(
    [property: JsonRequired] long Revision,
    [property: JsonRequired] string? OperationId,
    [property: JsonRequired] DateTimeOffset? SavedAt,
    [property: JsonRequired] IReadOnlyList<LocalDeviceProfile> Profiles,
    [property: JsonRequired] string? ActiveProfileId,
    [property: JsonRequired] LocalFirstUseProgress? Progress)
{
    /// <summary>
    /// Revision 0 with null optionals and empty lists, matching what Check demands whenever
    /// Revision is 0.
    /// </summary>
    internal static LocalFirstUseSnapshot Empty => new(0, null, null, [], null, null);

    [JsonRequired]
    public IReadOnlyList<LocalFirstUseSource> Sources { get; init; } = [];

    [JsonRequired]
    public string? SelectedSourceKey { get; init; }

    public bool LogDeferred { get; init; }

    public bool? DeferredStatisticsAllowed { get; init; }

    public bool LogSetupPending { get; init; }
}

internal sealed record LocalIdentityProof(
    string SourceKey,
    string EvidenceKey,
    string Handle,
    DateTimeOffset ObservedAt,
    string Origin,
    bool ScopeChecked,
    bool RequiresFreshEvidence,
    string? BaselineKey = null)
{
    /// <summary>
    /// Every clause must hold. ObservedAt must carry a zero offset and lie between the Unix epoch
    /// and now. A "history" origin also needs ScopeChecked, and a proof flagged
    /// RequiresFreshEvidence is never valid here.
    /// </summary>
    internal bool Valid(DateTimeOffset now)
        => LocalFirstUseValidation.Token(SourceKey)
           && LocalFirstUseValidation.Token(EvidenceKey)
           && LocalFirstUseValidation.Handle(Handle)
           && ObservedAt.Offset == TimeSpan.Zero
           && ObservedAt >= DateTimeOffset.UnixEpoch
           && ObservedAt <= now
           && Origin is "current" or "history" or "freshSession"
           && (Origin != "history" || ScopeChecked)
           && !RequiresFreshEvidence;
}

internal sealed class LocalFirstUseException(string code) : Exception(code)
{
    internal string Code => code;
}

internal static class LocalFirstUseValidation
{
    /// <summary>
    /// Needs 16 to 128 characters, each an ASCII letter, digit, '-' or '_'. A null value fails the
    /// property pattern.
    /// </summary>
    internal static bool Token(string? value)
        => value is { Length: >= 16 and <= 128 }
           && value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The "N" format accepts exactly 32 hex digits with no hyphens or braces, and the all-zero
    /// Guid is refused.
    /// </summary>
    internal static bool Id(string? value)
        => Guid.TryParseExact(value, "N", out var parsed) && parsed != Guid.Empty;

    /// <summary>
    /// A handle with leading or trailing whitespace fails before the game-name policy is consulted.
    /// </summary>
    internal static bool Handle(string? value)
        => value is not null && value == value.Trim()
           && GarreRa.Core.Identity.IdentityBindingPolicy.IsValidGameName(value);

    internal static void Check(LocalFirstUseSnapshot value)
    {
        // Revision 0 must be completely empty. A positive revision needs a valid OperationId and a
        // zero-offset SavedAt no earlier than the epoch. Negative revisions and long.MaxValue are
        // refused.
        if (value.Revision is < 0 or long.MaxValue
            || value.Profiles is null
            || value.Sources is null
            || value.Profiles.Count > 128
            || (value.Revision == 0
               && (value.OperationId is not null || value.SavedAt is not null || value.Profiles.Count != 0
                   || value.ActiveProfileId is not null || value.Progress is not null
                   || value.Sources.Count != 0 || value.SelectedSourceKey is not null || value.LogDeferred
                   || value.DeferredStatisticsAllowed is not null))
            || (value.Revision > 0 && (!Id(value.OperationId)
                || value.SavedAt is null || value.SavedAt.Value.Offset != TimeSpan.Zero
                || value.SavedAt.Value < DateTimeOffset.UnixEpoch)))
        {
            throw new LocalFirstUseException("firstUse.invalid_state");
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Handles collide case-insensitively, so "Ra" and "ra" cannot both appear, while ids
        // compare ordinally.
        var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in value.Profiles)
        {
            // A false Add marks a duplicate. At revision 0 the list is empty, so the SavedAt
            // comparison only runs once SavedAt is known to be non-null.
            if (profile is null || !Id(profile.Id) || !Handle(profile.Handle) || !ids.Add(profile.Id)
                || !handles.Add(profile.Handle) || profile.ConfirmedAt.Offset != TimeSpan.Zero
                || profile.ConfirmedAt < DateTimeOffset.UnixEpoch || profile.ConfirmedAt > value.SavedAt)
            {
                throw new LocalFirstUseException("firstUse.invalid_state");
            }
        }

        if (value.ActiveProfileId is not null && !ids.Contains(value.ActiveProfileId))
        {
            throw new LocalFirstUseException("firstUse.invalid_state");
        }

        // Receives the id set built above so that sources can be checked against the stored
        // profiles.
        LocalGameEvidenceValidation.Sources(value, ids);

        // A deferred log excludes a selected source and an active profile.
        // DeferredStatisticsAllowed may only be set when the log is deferred or a source is
        // selected.
        if ((value.LogDeferred && (value.SelectedSourceKey is not null || value.ActiveProfileId is not null))
            || (!value.LogDeferred && value.SelectedSourceKey is null
                && value.DeferredStatisticsAllowed is not null))
        {
            throw new LocalFirstUseException("firstUse.invalid_state");
        }

        if (value.Progress is { } progress)
        {
            var step = progress.Step is "welcome" or "summary" or "mode" or "log"
                or "identity" or "local" or "online";
            var mode = progress.Mode is null or "local" or "online";
            // Only "welcome" and "mode" may lack a Mode, and "online" requires Mode "online". An
            // EvidenceKey needs a SourceKey. For example, Step "summary" with Mode "local" and no
            // ProfileId passes only when LogDeferred is set.
            var coherent = step && mode
                && !(progress.Step is not ("welcome" or "mode") && progress.Mode is null)
                && !(progress.Step == "online" && progress.Mode != "online")
                && (progress.SourceKey is null || Token(progress.SourceKey))
                && (progress.EvidenceKey is null || (Token(progress.EvidenceKey) && progress.SourceKey is not null))
                && (progress.ProfileId is null || (ids.Contains(progress.ProfileId)
                    && progress.ProfileId == value.ActiveProfileId))
                && !(progress.Step is "local" or "online" or "summary"
                    && progress.ProfileId is null
                    && !(value.LogDeferred && progress.Mode == "local" && progress.Step != "online"));
            if (!coherent)
                throw new LocalFirstUseException("firstUse.invalid_state");
        }
    }
}
