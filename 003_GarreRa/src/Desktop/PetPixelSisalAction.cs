using System;
using System.Collections.Generic;
using System.Linq;
using static GarreRa.Desktop.PetShellGeometry;

namespace GarreRa.Desktop;

/// <summary>
/// Cat-sisal.md 的爬绳动作。各阶段依次为：停驻 → 站起 → 看向麻绳 → 搭上一爪 → 双爪搭稳
/// → 近爪短抓(5) → 收(6) → 高(4) → 远爪短抓(7) → 换爪 →
/// 近爪再抓(5) → 收(6) → 高(4) → 远爪再抓(7) →
/// 绷背伸展(8) → 稳住(4) → 近爪慢抓(5) → 收(6) → 高(4) →
/// 远爪慢抓(7) → 绷背伸展(8) → 胸前收爪(9) → 四脚站稳(10) → 眨眼放松(11) → 停驻(0)。
/// 阶段 5 是右爪短抓（近爪，WPF 右侧），阶段 7 是左爪短抓（远爪，WPF 画布左侧）。
/// </summary>
internal static class PetPixelSisalAction
{
    internal const int ContactMinY = -62;
    internal const int ContactMaxY = -46;

    internal static int FrameCount => Cels.Length;

    /// <summary>
    /// Phase selects the sprite pose and may repeat across cels, such as phase 4 appearing six
    /// times, while Name only labels the step.
    /// </summary>
    internal readonly record struct Cel(string Name, int Phase, int Duration);

    internal static readonly Cel[] Cels =
    {
        new("停驻", 0, 500),            // 0 默认停顿：不要一直站着抓
        new("站起", 1, 180),            // 1 后肢伸展站起
        new("看向麻绳", 2, 320),        // 2 抬头注视（远爪仅虚化成形）
        new("搭上一爪", 3, 180),        // 3 左爪短暂搭绳（远爪虚化成形）
        new("双爪搭稳", 4, 250),        // 4 回到双爪稳态（只有左右灰线，没有小爪）
        new("近爪短抓", 5, 110),        // 5 右爪近侧短抓（近爪画条纹）
        new("收拢爪尖", 6, 100),        // 6 猫端小爪
        new("重新搭高", 4, 170),        // 4 回稳：两爪短线
        new("远爪短抓", 7, 100),        // 7 左爪远侧短抓（远爪画条纹）
        new("换爪", 4, 180),            // 4 换爪过渡：小爪收回
        new("近爪再抓", 5, 90),        // 5 右爪近侧再抓
        new("收拢爪尖", 6, 100),        // 6 收回准备下一抓
        new("重新搭高", 4, 140),        // 4 回稳
        new("远爪再抓", 7, 90),        // 7 左爪远侧再检查
        new("伸一伸肩背", 8, 360),      // 8 绷背伸展（左侧小爪短暂出现）
        new("扶稳麻绳", 4, 260),        // 4 回两爪稳态（扶稳麻绳，但不抬起底盘或停驻）
        new("近爪慢抓", 5, 110),        // 5 右爪近侧慢抓
        new("收爪", 6, 130),            // 6 收爪（短格）：只用于小爪位移
        new("重新搭高", 4, 150),        // 4 回双爪
        new("远爪慢抓", 7, 120),        // 7 左爪远侧慢抓
        new("最后伸背", 8, 400),        // 8 最后一次绷背伸展（左侧小爪，总长约 0.4s）
        new("胸前收爪", 9, 180),        // 9 四个胸口点（只有收爪时显示）
        new("四脚站稳", 10, 260),       // 10 四脚回基线，最终主体姿态
        new("眨眼放松", 11, 180),       // 11 双眼短眨眼（不是眯眼）
        new("回到停驻", 0, 700),        // 0 回到停驻
    };

    /// <summary>
    /// Each entry pairs a cel index with its duration in milliseconds, in play order; the full
    /// cycle sums to 5,980 ms.
    /// </summary>
    internal static readonly (int Frame, int Duration)[] Sequence =
        Cels.Select((c, i) => (i, c.Duration)).ToArray();

    /// <summary>
    /// Any frame number is clamped into 0..FrameCount-1 before lookup, so -3 plays cel 0 and 99
    /// plays the last cel; FrameCount must stay at least 1 or the clamp bounds invert and it
    /// throws. Only the cel's Phase reaches the sprites.
    /// </summary>
    internal static IReadOnlyList<Patch> Cat(int frame) =>
        PetSisalSprites.Cat(Cels[Math.Clamp(frame, 0, FrameCount - 1)].Phase);
}
