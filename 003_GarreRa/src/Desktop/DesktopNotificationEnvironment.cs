using System.Runtime.InteropServices;

namespace GarreRa.Desktop;

/// <summary>
/// What the Windows shell says about showing pop-ups now (SHQueryUserNotificationState). A game in
/// a borderless window reports "busy" and still takes cards; the locked or switched-away desktop,
/// an exclusive full-screen Direct3D game and presentation mode take none.
/// </summary>
internal static class DesktopNotificationEnvironment
{
    private const int NotPresent = 1;
    private const int RunningDirect3DFullScreen = 3;
    private const int PresentationMode = 4;

    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>A failed query allows the card: the shell could not say the user is away.</summary>
    internal static bool CanPresentAchievement() =>
        SHQueryUserNotificationState(out var state) != 0 || Accepts(state);

    internal static bool Accepts(int state) => state is not (NotPresent or RunningDirect3DFullScreen or PresentationMode);
}
