namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// One matching template of the health model: an H×W grid of weights, row-major, and the scale
/// of the HUD it was cut at (1 for the percent templates).
/// </summary>
internal sealed class HudTemplate
{
    public int H;
    public int W;
    public float[] Data = [];
    public float Scale = 1f;
}
