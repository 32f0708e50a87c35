namespace GarreRa.HostRuntime.Profiles;

/// <summary>
/// One read of the local personal profile: its revision, when and by which operation it was saved,
/// and its content, null while none was saved (revision 0, no SavedAt, empty OperationId).
/// </summary>
internal sealed record LocalProfileSnapshot(
    long Revision,
    DateTimeOffset? SavedAt,
    string OperationId,
    LocalProfileContent? Content)
{
    /// <summary>
    /// Two reads are the same when they saw the same save: every save takes a new revision and
    /// operation id. The content lists would otherwise compare by reference, so two reads of one
    /// unchanged profile would differ.
    /// </summary>
    public bool Equals(LocalProfileSnapshot? other) =>
        other is not null && Revision == other.Revision && SavedAt == other.SavedAt
        && OperationId == other.OperationId && (Content is null) == (other.Content is null);

    public override int GetHashCode() => HashCode.Combine(Revision, SavedAt, OperationId);
}
