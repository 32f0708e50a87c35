/*
 * Holds one 900×490 BGR frame buffer plus its timestamp in seconds.
 */
namespace GarreRa.HostRuntime.HealthReading;

/// 一帧解码后的面板区画面，按 BGR 存成固定长度的字节数组。
internal sealed class HudPanelFrame
{
    public const int W = 900;
    public const int H = 490;
    public readonly byte[] Bgr = new byte[W * H * 3];
    public double TimeSec;
}
