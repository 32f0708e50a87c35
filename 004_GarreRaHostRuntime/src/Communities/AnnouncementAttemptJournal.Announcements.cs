namespace GarreRa.HostRuntime.Communities;

internal sealed partial class AnnouncementAttemptJournal
{
    internal const int MaximumTitleLength = 120;
    internal const int MaximumContentLength = 4000;

    /// <summary>
    /// An announcement record is checked as a role record is: its operation id and fingerprint are
    /// recomputed, its request time is UTC and not ahead of now by more than 5 minutes, and its
    /// phase fits its error and receipt. Publish carries no announcement id or item revision, edit
    /// and withdraw both; a withdrawal carries no text, the others a title and content within their
    /// limits.
    /// </summary>
    private static void Validate(AnnouncementJournalRecord row, string account, Uri origin, DateTimeOffset now)
    {
        if (row is null || !Hex(row.RequestId, 32) || row.OperationId != OperationId(account, origin, row.RequestId) || !Hex(row.BridgeFingerprint, 64)
            || row.Intent is null || row.Fingerprint != Fingerprint(row.Intent) || row.RequestedAt.Offset != TimeSpan.Zero
            || row.RequestedAt > now.AddMinutes(5) || row.Phase is not ("prepared" or "sendStarted" or "unknown" or "accepted" or "rejected"))
            throw new InvalidDataException("Invalid recovery record.");
        var intent = row.Intent;
        var withdraw = intent.Action == "withdraw";
        if (intent.SourceRef is null || !System.Text.RegularExpressions.Regex.IsMatch(intent.SourceRef, "^officialFleet:[1-9][0-9]{0,18}$")
            || !Hex(intent.ScopeKey, 64) || !Hex(intent.AuthorityBinding, 64) || intent.PolicyRevision < 0 || intent.TimelineRevision < 0
            || intent.Action is not ("publish" or "edit" or "withdraw")
            || (intent.Action == "publish") != (intent.AnnouncementId.Length == 0 && intent.ItemRevision is null)
            || intent.Action != "publish" && (!RoleText(intent.AnnouncementId, 128) || intent.ItemRevision is not > 0)
            || (withdraw ? intent.Title.Length != 0 || intent.Content.Length != 0
                : !RoleText(intent.Title, MaximumTitleLength) || string.IsNullOrWhiteSpace(intent.Content) || intent.Content.Length > MaximumContentLength
                    || intent.Content.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))))
            throw new InvalidDataException("Invalid recovery intent.");
        if (row.Phase == "accepted")
        {
            // An accepted change moves the timeline on past the revision it was made against and is
            // audited at its new revision, under the policy revision it was made under.
            if (row.Error is not null || row.Receipt is null
                || row.Receipt.TimelineRevision <= intent.TimelineRevision || row.Receipt.PolicyRevision != intent.PolicyRevision
                || row.Receipt.AuditSequence != row.Receipt.TimelineRevision)
                throw new InvalidDataException("Invalid recovery receipt.");
        }
        else if (row.Receipt is not null || row.Phase is "prepared" or "sendStarted" && row.Error is not null
            || row.Phase == "unknown" && row.Error != "outcomeUnknown"
            || row.Phase == "rejected" && row.Error is not ("dataInvalid" or "notAllowed" or "announcementsChanged" or "refreshRequired"
                or "unavailable" or "localRecoveryUnavailable"))
            throw new InvalidDataException("Invalid recovery outcome.");
    }
}
