namespace GarreRa.Core.FleetAnnouncements;

/// <summary>
/// A fleet's announcement timeline as returned after a change. No caller reads its members yet.
/// </summary>
public sealed record FleetAnnouncementTimelineContract;
