namespace GarreRa.Core.FleetAnnouncements;

/// <summary>
/// A fleet's announcement timeline as returned after a change: the timeline revision the change
/// made, the policy revision it was made under, and the audit sequence that records it.
/// </summary>
public sealed record FleetAnnouncementTimelineContract(
    string FleetCode,
    long Revision,
    long PolicyRevision,
    long AuditSequence);
