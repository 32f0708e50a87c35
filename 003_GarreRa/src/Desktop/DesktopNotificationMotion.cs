using System.Windows;
using System.Windows.Media.Animation;

namespace GarreRa.Desktop;

/// <summary>Card motion: on unless the notice asks for reduced motion or Windows animation is off.</summary>
internal static class DesktopNotificationMotion
{
    internal static bool Enabled(bool reduceMotion) => !reduceMotion && SystemParameters.ClientAreaAnimation;

    /// <summary>Fades <paramref name="element"/> to <paramref name="opacity"/>; without motion it jumps there.</summary>
    internal static void Fade(UIElement element, double opacity, int milliseconds, bool enabled)
    {
        if (!enabled)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = opacity;
            return;
        }
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = new QuadraticEase() });
    }
}
