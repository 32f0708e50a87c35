using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// What a self-health capture source delivers: whole frames.
/// </summary>
internal interface IHudFrameSource : IDisposable
{
    /// <summary>
    /// Copies the newest frame into <paramref name="frame"/>'s scratch
    /// pixels, true when they now hold a frame.
    /// </summary>
    bool TryCapture(HudPanelFrame frame);

    /// <summary>
    /// Whether the last <see cref="TryCapture"/> delivered a frame the
    /// source had not already delivered.
    /// </summary>
    bool LastFrameWasNew => true;

    /// <summary>
    /// Whether the captured window is gone for good — closed, or its
    /// pixels unreadable.
    /// </summary>
    bool TargetLost => false;

    /// <summary>
    /// Client size of the most recently delivered frame.
    /// </summary>
    (int Width, int Height) CaptureSize => default;
}
