/*
 * Holds desktop notifications in a capped queue while celebrations or visible notices block them,
 * dropping expired ones before each enqueue.
 */
using System.Collections.Generic;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Notifications;

namespace GarreRa.Desktop;
internal static class DesktopCelebrationDeferral
{
    internal const int MaximumPending=12;
    /// <summary>
    /// Draining is allowed only with no active celebration and fewer visible notices than the
    /// limit: 1 when serial, else 3.
    /// </summary>
    internal static bool CanDrain(AchievementCelebrationActivity activity,int visible,bool serial)=>!activity.IsActive && visible<(serial?1:3);
    internal static bool Current(DesktopNotification notice,System.DateTimeOffset now)=>notice.IsCurrent()&&
        (!notice.PresentUntil.HasValue||now<=notice.PresentUntil.GetValueOrDefault());
    internal static void Prune(Queue<DesktopNotification> pending,System.DateTimeOffset now)
    {
        // Rotating exactly the starting count keeps survivors in order.
        for(int count=pending.Count;count-->0;){var notice=pending.Dequeue();if(Current(notice,now))pending.Enqueue(notice);else notice.ReportDiagnostic("expired");}
    }
    internal static bool Enqueue(Queue<DesktopNotification> pending,DesktopNotification notice,System.DateTimeOffset now)
    {
        // Pruning first frees slots held by expired notices.
        Prune(pending,now);
        if(!Current(notice,now)){notice.ReportDiagnostic("expired");return false;}
        // A full queue rejects without reporting a diagnostic.
        if(pending.Count>=MaximumPending)return false;
        pending.Enqueue(notice);notice.ReportDiagnostic("queued");return true;
    }
}
