/*
 * Maps one progress value to four eased stages, each rising from 0 to 1 over its own slice of
 * progress; non-finite progress counts as 0.
 */
namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>Staged reveal of an event rail: spine, shell, content and lock.</summary>
internal readonly record struct EventRailFrame(
    double Spine,
    double Shell,
    double Content,
    double Lock)
{
    internal static EventRailFrame At(double progress)
    {
        static double Segment(double p, double begin, double end) =>
            LightingTimeline.Smooth((p - begin) / (end - begin));

        double clamped = double.IsFinite(progress)
            ? Math.Clamp(progress, 0, 1)
            : 0;
        // At progress .5, Spine is 1, Shell is .5, and Content and Lock are still 0.
        return new(
            Segment(clamped, 0, .26),
            Segment(clamped, .18, .82),
            Segment(clamped, .86, 1),
            Segment(clamped, .80, .96));
    }
}
