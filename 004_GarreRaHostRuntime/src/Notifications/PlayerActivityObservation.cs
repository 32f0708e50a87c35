/*
 * Immutable snapshot of observed player activity, with a callback reporting whether it is still
 * current.
 */
namespace GarreRa.HostRuntime.Notifications;

public sealed record PlayerActivityObservation(
    long Generation,
    string Scope,
    string Source,
    string SourceKey,
    long Sequence,
    bool IsComplete,
    PlayerActivityObservedMember[] Members,
    Func<bool> IsCurrent);
