namespace GarreRa.Core.Chat;

/// <summary>
/// One page of sequence-ordered history. LatestSequence is the newest sequence known overall,
/// OldestSequence the first item's sequence (0 for an empty page), and HasOlder tells whether
/// items before it remain.
/// </summary>
public sealed record SequenceHistoryPage<T>(
    T[] Items,
    long LatestSequence,
    long OldestSequence,
    bool HasOlder);
