/*
 * Builds the HUD colour and sizing style for the overlay visor. FromSettings maps user settings to
 * a size factor, a normalized tilt and a viewing distance, and gets the fixed palette from
 * FromPalette. It then sets the init-only Deco and Distance on a `with` copy. Tone picks a line
 * colour for each event kind from the record's colours.
 */
using GarreRa.Core.Overlay;
using Vortice.Mathematics;

namespace GarreRa.Desktop;

/// <summary>
/// オーバーレイ バイザーの HUD パレット。
/// </summary>
internal sealed record OverlayVisorStyle(
    float Tilt,
    Color4 Ink,
    Color4 Dim,
    Color4 Accent,
    Color4 Ok,
    Color4 Warn,
    Color4 Warm,
    Color4 Bad,
    float Bloom,
    float BloomThreshold,
    float Haze,
    float SizeFactor)
{
    public static readonly Color4 StatusAccent = Rgb(83, 190, 255);
    public static readonly Color4 StatusInk = Rgb(235, 247, 255);
    public static readonly Color4 PlaceTone = Rgb(200, 241, 255);
    public static readonly Color4 ServerTone = Rgb(185, 162, 255);

    /// <summary>視認の下限不透明度。</summary>
    public const float MinimumOpacity = 0.4f;

    /// <summary>
    /// Scales each byte channel into 0–1, e.g. 83 becomes about 0.325 and 255 becomes 1; alpha
    /// passes through unchanged.
    /// </summary>
    public static Color4 Rgb(byte r, byte g, byte b, float a = 1)
        => new(r / 255f, g / 255f, b / 255f, a);

    /// <summary>視認の視聴距離。</summary>
    public float Distance { get; init; } = 1000;

    /// <summary>装飾の色。</summary>
    public Color4 Deco { get; init; }

    /// <summary>イベントの種類に応じた線色を返す。</summary>
    public Color4 Tone(OverlayVisorEventTone tone) => tone switch
    {
        OverlayVisorEventTone.Place => PlaceTone,
        OverlayVisorEventTone.Server => ServerTone,
        OverlayVisorEventTone.SameServer or OverlayVisorEventTone.Good => Ok,
        OverlayVisorEventTone.Bad => Bad,
        OverlayVisorEventTone.Reminder => Warn,
        _ => Accent,
    };

    /// <summary>
    /// Dim is derived from ink, damping red more than blue, with a fixed 0.86 alpha; for ink
    /// 235,247,255 red becomes about 0.922 × 0.88 ≈ 0.81. Deco starts as the accent.
    /// </summary>
    public static OverlayVisorStyle FromPalette(
        Color4 accent,
        Color4 ink,
        float sizeFactor = 1,
        float tilt = 15)
        => new(
            Tilt: tilt,
            Ink: ink,
            Dim: new Color4(ink.R * 0.88f, ink.G * 0.9f, ink.B * 0.94f, 0.86f),
            Accent: accent,
            Ok: Rgb(125, 255, 176),
            Warn: Rgb(255, 196, 107),
            Warm: Rgb(255, 242, 224),
            Bad: Rgb(255, 140, 120),
            Bloom: 0.75f,
            BloomThreshold: 0.5f,
            Haze: 0.42f,
            SizeFactor: sizeFactor)
        {
            Deco = accent,
        };

    /// <summary>設定値からスタイルを組み立てる。サイズ・傾き・視聴距離と
    /// ホリデーゴールドの装飾色を反映する。</summary>
    public static OverlayVisorStyle FromSettings(
        Color4 accent,
        Color4 ink,
        OverlayVisorSize size,
        bool holidayGold,
        double tilt = 15,
        double distance = 1000)
    {
        // Any size other than Smallest or Larger falls back to a factor of 1.
        var factor = size switch
        {
            OverlayVisorSize.Smallest => 0.86f,
            OverlayVisorSize.Larger => 1.36f,
            _ => 1f,
        };
        // The palette comes from the status constants, not from the accent and ink arguments; tilt
        // is normalized before it is narrowed to float.
        return FromPalette(
                StatusAccent,
                StatusInk,
                factor,
                (float)OverlayDisplaySettings.NormalizeVisorTilt(tilt))
            with
        {
            // The accent argument reaches the style only here, as the decoration colour when
            // holiday gold is off.
            Deco = holidayGold ? Rgb(232, 196, 120) : accent,
            Distance = (float)OverlayDisplaySettings.NormalizeVisorViewingDistance(distance),
        };
    }
}
