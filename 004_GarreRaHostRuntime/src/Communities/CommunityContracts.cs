/*
 * Two immutable records describe an announcement journal entry, with its scope, authority binding,
 * action, policy and timeline revisions and item content, and the receipt returning the resulting
 * revisions and audit sequence.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Communities;

internal sealed record AnnouncementJournalIntent(
    string SourceRef,
    string ScopeKey,
    string AuthorityBinding,
    string Action,
    long PolicyRevision,
    long TimelineRevision,
    string AnnouncementId,
    int? ItemRevision,
    string Title,
    string Content);

internal sealed record AnnouncementJournalReceipt(
    long PolicyRevision,
    long TimelineRevision,
    long AuditSequence);
