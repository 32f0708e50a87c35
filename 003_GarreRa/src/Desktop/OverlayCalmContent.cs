/*
 * Holds one snapshot of the observed squad, member and chat content, and compares two snapshots to
 * list which overlay modules changed and whether each change is relevant. A null field means the
 * value was not seen that round, so it never counts as a change, while 0 is a real value.
 */
using System;
using System.Collections.Generic;

namespace GarreRa.Desktop;

/// <summary>舰队观察的一份内容指纹：小队数与相关小队数、成员数与相关成员数、
/// 最近一条聊天的键——无此字段的一轮为 null；“没有队/队里没有人”<b>有</b>字段、
/// 是 0（0 不是 null，从 0 变化到其它值是“点亮此模块”的变化）。</summary>
internal sealed record OverlayCalmContent(
    int? Squads,
    int? SquadsRelevant,
    int? Members,
    int? MembersRelevant,
    string? LastChatKey)
{
    /// <summary>尚未观察到任何值时的内容。</summary>
    public static OverlayCalmContent Unknown { get; } = new(null, null, null, null, null);

    /// <summary>这一份相对上一份变了哪些模块。变化 = 两份都有值且不同；null 不计入变化。
    /// 相关 = 对应的相关计数也变了；聊天键变化总是相关。</summary>
    public static IReadOnlyList<(OverlayCalmModule Module, bool Relevant)> Changes(
        OverlayCalmContent previous,
        OverlayCalmContent next)
    {
        var changes = new List<(OverlayCalmModule, bool)>(3);
        if (Changed(previous.Squads, next.Squads)) changes.Add((OverlayCalmModule.Squads, Changed(previous.SquadsRelevant, next.SquadsRelevant)));
        if (Changed(previous.Members, next.Members)) changes.Add((OverlayCalmModule.Members, Changed(previous.MembersRelevant, next.MembersRelevant)));
        // The chat key counts only when both rounds have a key and they differ under exact ordinal
        // comparison, and such a change is always relevant.
        if (next.LastChatKey is not null && previous.LastChatKey is not null
            && !string.Equals(previous.LastChatKey, next.LastChatKey, StringComparison.Ordinal))
            changes.Add((OverlayCalmModule.Chat, true));
        return changes;
    }

    /// <summary>
    /// For example, 0 to 2 is a change, but null to 2 and 2 to null are not.
    /// </summary>
    private static bool Changed(int? previous, int? next) =>
        previous is not null && next is not null && previous != next;
}
