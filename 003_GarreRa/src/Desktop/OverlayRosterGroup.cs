namespace GarreRa.Desktop;

/// <summary>Group a roster member is listed under.</summary>
internal enum OverlayRosterGroup
{
    /// <summary>
    /// Pinned is zero and is what an unset group reads as.
    /// </summary>
    Pinned = 0,
    SameServer = 1,
    SameLocation = 2,
    Online = 3,
    Offline = 4,
}
