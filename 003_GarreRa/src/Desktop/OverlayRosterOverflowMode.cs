namespace GarreRa.Desktop;

/// <summary>
/// How a roster shows its members when a finite row limit is set.
/// </summary>
public enum OverlayRosterOverflowMode
{
    /// <summary>
    /// Summary is zero, so an unset mode means Summary.
    /// </summary>
    Summary = 0,
    Rotate,
    Truncate,
}
