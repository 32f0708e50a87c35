/*
 * Produces a HUD frame source for the window chosen by HudGameWindow, under a background-reading
 * policy delegate that defaults to off. The policy is read through Allowed, so a throwing delegate
 * means no permission, and any failure while creating the capture becomes a null result.
 */
using GarreRa.HostRuntime.HealthReading;

namespace GarreRa.OverlayRuntime.Windows.HealthReading
{
    /// <summary>
    /// Creates Graphics-Capture view of the running StarCitizen window.
    /// </summary>
    internal sealed class HudWindowCaptureFactory : IHudFrameSourceFactory
    {
        private readonly System.Func<bool> _background;

        public HudWindowCaptureFactory(System.Func<bool>? background = null) =>
            _background = background ?? (() => false);

        internal static bool Allowed(System.Func<bool> background)
        {
            try
            {
                return background();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public IHudFrameSource? TryCreate()
        {
            var window = HudGameWindow.ReadableGameWindow(Allowed(_background));
            if (window == System.IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // The policy delegate itself, not its current value, is passed on.
                return HudWindowCapture.Create(window, _background);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
