/*
 * Accepts achievement celebration notices one at a time and clears them on request.
 */
namespace GarreRa.HostRuntime.Achievements;

public interface IAchievementCelebrationSink
{
    void Submit(AchievementCelebration notice);

    void Clear();
}
