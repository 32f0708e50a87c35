namespace GarreRa.Desktop;

/// <summary>Kind of group the overlay shows.</summary>
public enum OverlaySceneKind
{
    /// <summary>
    /// Fleet is zero and is what an unset kind reads as.
    /// </summary>
    Fleet = 0,
    PartyRoom,
    Community,
}
