/*
 * Computes a clearance box around a pet for moving decorations. Returns null when any input is not
 * finite, when either box has no area, or when the clipped result is empty.
 */
namespace GarreRa.Desktop;

internal static class PetMovingClearance
{
    internal static PetDecorationLayout.Box? Project(PetDecorationLayout.Box bounds, float speed, PetDecorationLayout.Box screen, bool moving)
    {
        if (!float.IsFinite(bounds.X + bounds.Y + bounds.W + bounds.H + speed + screen.X + screen.Y + screen.W + screen.H)
            || bounds.W <= 0f || bounds.H <= 0f || screen.W <= 0f || screen.H <= 0f)
        {
            return null;
        }
        // Speed is clamped to 0–10000, and a quarter of it extends only the left edge. For speed
        // 40, X 13 and W 20, left becomes floor(3/8)*8 = 0 and right becomes 40.
        var lead = moving ? Math.Clamp(speed, 0f, 10000f) * 0.25f : 0f;
        var left = Math.Max(screen.X, MathF.Floor((bounds.X - lead) / 8f) * 8f);
        var right = Math.Min(screen.X + screen.W, MathF.Ceiling((bounds.X + bounds.W) / 8f) * 8f);
        var top = Math.Max(screen.Y, MathF.Floor(bounds.Y / 2f) * 2f);
        var bottom = Math.Min(screen.Y + screen.H, MathF.Ceiling((bounds.Y + bounds.H) / 2f) * 2f);
        return right > left && bottom > top ? new PetDecorationLayout.Box(left, top, right - left, bottom - top) : null;
    }
}
