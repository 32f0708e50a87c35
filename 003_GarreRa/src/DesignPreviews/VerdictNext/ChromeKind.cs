namespace GarreRa.DesignPreviews.VerdictNext;

internal enum ChromeKind
{
    /// <summary>
    /// Ordinary is zero and is the default for an unset kind.
    /// </summary>
    Ordinary = 0,
    Announcement = 1,
    Event = 2,
    /// <summary>The ordinary module card: the same value as Ordinary.</summary>
    Module = Ordinary,
}
