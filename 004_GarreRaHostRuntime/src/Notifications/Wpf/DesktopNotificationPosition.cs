/*
 * Names the four corner positions for placing a desktop notification.
 */
namespace GarreRa.HostRuntime.Notifications.Wpf;

internal enum DesktopNotificationPosition
{
    TopLeft,
    BottomLeft,
    TopRight,
    BottomRight
}
