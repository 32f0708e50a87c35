namespace GarreRa.Core.Overlay;

/// <summary>Where one visor window sits: a named slot, or, when <see cref="Slot"/> is null, a free
/// position given by the window's anchored top corner (X, Y): its top-right corner when
/// <see cref="RightAligned"/>, else its top-left.</summary>
public readonly record struct OverlayVisorSpot(string? Slot, float X, float Y, bool RightAligned)
{
    public bool Free => Slot is null;

    /// <summary>A spot in a named slot; slots on the right edge are right-aligned.</summary>
    public static OverlayVisorSpot At(string slot) => new(slot, 0, 0, OverlayVisorLayout.IsRightAligned(slot));

    /// <summary>Top-left of a free window of size w × h.</summary>
    public (float X, float Y) Corner(float w, float h) => (RightAligned ? X - w : X, Y);
}
