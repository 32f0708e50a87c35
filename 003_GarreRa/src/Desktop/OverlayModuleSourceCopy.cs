using System;
using System.Collections.Generic;
using System.Linq;
using GarreRa.Core.Overlay;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.Desktop;

/// <summary>
/// Everything said *about* an overlay module's data source: labels for
/// sources, the empty states a module shows when its source cannot be read,
/// and where to go to change the source.
/// </summary>
internal static class OverlayModuleSourceCopy
{
    private static Script Of(string language)
    {
        // The Traditional check is exact and case-sensitive. Any other tag starting with "zh" in
        // any case, such as "zh-HK", lands on Simplified. A null language throws at the StartsWith
        // call below.
        var traditional = language == "zh-Hant" || language == "zh-TW";
        if (traditional)
        {
            return Script.Traditional;
        }

        // Everything that is not a "zh" tag, including an empty string, is English.
        return language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? Script.Simplified
            : Script.English;
    }

    /// <summary>
    /// Any script other than Simplified or Traditional gets the English text.
    /// </summary>
    private static string T(Script script, string simplified, string traditional, string english)
    {
        return script switch
        {
            Script.Simplified => simplified,
            Script.Traditional => traditional,
            _ => english,
        };
    }

    /// <summary>
    /// A label for a source, or null when it has none.
    ///
    /// Null, not an invented word: a mode with no known label says nothing
    /// rather than something untrue.
    /// </summary>
    internal static string? Label(OverlaySourceMode mode, string? name, string language)
    {
        var script = Of(language);
        return mode switch
        {
            // The source's own name wins; the bare defaults fire only on a
            // resolution that arrived nameless.
            OverlaySourceMode.Room => name ?? T(script, "当前房间", "目前房間", "Current room"),
            OverlaySourceMode.Organization => name ?? T(script, "组织", "組織", "Organization"),
            OverlaySourceMode.Channel => name ?? T(script, "主舰队", "主艦隊", "Main fleet"),
            OverlaySourceMode.Local => T(script, "本地", "本地", "Local"),
            _ => null,
        };
    }

    internal static string JoinLabels(IEnumerable<string> labels, string language)
    {
        // Chinese scripts join with the enumeration comma and no space. English uses ", ".
        var separator = Of(language) == Script.English ? ", " : "、";
        // Duplicates are dropped by exact ordinal comparison, so labels differing only in case
        // both appear. An empty sequence gives an empty string.
        return string.Join(separator, labels.Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// What to say where a module has no source to read from.
    ///
    /// Null when there is nothing to say: the source is available, or the
    /// module has been hidden.
    /// </summary>
    internal static OverlayModuleEmptyState? Unavailable(
        OverlaySourceModule module,
        OverlayResolvedSource source,
        InformationOverlayModuleSourceDisplay display,
        string language)
    {
        // Hidden is checked first, so a hidden module never shows any empty state, even when
        // signed out.
        if (source.Available || source.UnavailableReason == "module_hidden")
        {
            return null;
        }

        var script = Of(language);

        // Signed out is absence, not fault — and it rides the host's own
        // `SignedOut` signal rather than guessing from the reason string.
        if (display.SignedOut
            && source.Mode is OverlaySourceMode.Organization or OverlaySourceMode.Room)
        {
            return new OverlayModuleEmptyState(
                T(
                    script,
                    "登录后可显示组织和房间",
                    "登入後可顯示組織和房間",
                    "Sign in to show organizations and rooms"),
                OverlayModuleEmptyKind.Unavailable)
            {
                Detail = T(
                    script,
                    "现在只显示你自己的信息。",
                    "目前只顯示你自己的資訊。",
                    "Only your own information is shown for now."),
            };
        }

        // This must stay after the signed-out check. A signed-out user with no room should be told
        // to sign in, not that they are outside a room.
        if (source.Mode == OverlaySourceMode.Room &&
            source.UnavailableReason == "room_unavailable" &&
            display.RoomAbsent)
        {
            // Reachable host with no room to read from. The name is
            // deliberately dropped: it would name a room you are not in.
            return new OverlayModuleEmptyState(
                T(
                    script,
                    "你现在不在房间里",
                    "你目前不在房間裡",
                    "You are not in a room"),
                OverlayModuleEmptyKind.Unavailable)
            {
                Detail = RoomDetail(module, script),
            };
        }

        if (source.Mode is OverlaySourceMode.Organization or OverlaySourceMode.Room)
        {
            // Uses the display's name rather than the resolved source's. When it is null, a
            // default subject is put in front of the verb.
            var what = display.Name ??
                       (source.Mode == OverlaySourceMode.Room
                           ? T(script, "当前房间", "目前房間", "The current room")
                           : T(script, "该组织", "該組織", "This organization"));
            return new OverlayModuleEmptyState(
                T(
                    script,
                    what + " 暂时连不上",
                    what + " 暫時連不上",
                    what + " can't be reached right now"),
                OverlayModuleEmptyKind.Unavailable)
            {
                Detail = T(
                    script,
                    "会自动重试，不需要操作。",
                    "會自動重試，不需要操作。",
                    "Retrying automatically. Nothing to do."),
            };
        }

        // This is reached for Channel, Local and any other mode that is unavailable but not
        // hidden.
        return Generic(language);
    }

    /// <summary>
    /// The bare fallback: information is unavailable, with no detail.
    /// </summary>
    internal static OverlayModuleEmptyState Generic(string language)
    {
        return new OverlayModuleEmptyState(
            T(Of(language), "信息暂不可用", "資訊暫不可用", "Information unavailable"),
            OverlayModuleEmptyKind.Unavailable);
    }

    /// <summary>
    /// A chat module built from a chosen set of sources has none left to read.
    /// </summary>
    internal static OverlayModuleEmptyState MultiChatUnavailable(string language)
    {
        return new OverlayModuleEmptyState(
            T(
                Of(language),
                "所选聊天来源暂不可用",
                "所選聊天來源暫不可用",
                "Selected chat sources unavailable"),
            OverlayModuleEmptyKind.Unavailable);
    }

    internal static OverlayModuleEmptyState Syncing(string label, string language)
    {
        var script = Of(language);
        return new OverlayModuleEmptyState(
            string.IsNullOrWhiteSpace(label)
                ? T(script, "正在同步…", "正在同步…", "Syncing…")
                : T(script, "正在同步 " + label + "…", "正在同步 " + label + "…", "Syncing " + label + "…"),
            OverlayModuleEmptyKind.Syncing);
    }

    /// <summary>
    /// Where to change the source, as one line ready to surface on its own.
    ///
    /// The hotkey is the specific breadcrumb when one is registered; otherwise
    /// the line points at the main app.
    /// </summary>
    internal static string SwitchHint(string? menuHotkey, string language)
    {
        var script = Of(language);
        // A whitespace-only hotkey counts as none and gives the app-level line.
        if (!string.IsNullOrWhiteSpace(menuHotkey))
        {
            return T(script, menuHotkey + " › 信息浮层 可换来源", menuHotkey + " › 資訊浮層 可換來源", menuHotkey + " › Information overlay to change source");
        }

        return T(script, "主程序 › 信息浮层 可换来源", "主程式 › 資訊浮層 可換來源", "Change the source in the app › Information overlay");
    }

    private static string RoomDetail(OverlaySourceModule module, Script script)
    {
        // Only the detail varies by module. The headline stays the same, so ExplainOnce treats
        // these as one message.
        return module switch
        {
            OverlaySourceModule.Members => T(
                script,
                "加入房间后这里会显示房间成员。",
                "加入房間後這裡會顯示房間成員。",
                "Room members appear here after you join a room."),
            OverlaySourceModule.Chat => T(
                script,
                "加入房间后这里会显示房间聊天。",
                "加入房間後這裡會顯示房間聊天。",
                "Room chat appears here after you join a room."),
            OverlaySourceModule.Overview => T(
                script,
                "加入房间后这里会显示房间概况。",
                "加入房間後這裡會顯示房間概況。",
                "The room overview appears here after you join a room."),
            _ => T(
                script,
                "加入房间后这里会显示房间信息。",
                "加入房間後這裡會顯示房間資訊。",
                "Room information appears here after you join a room."),
        };
    }

    /// <summary>
    /// Expands an unavailable empty state that carries a detail and attaches
    /// the hint, at most once per distinct headline across the modules.
    ///
    /// Members and overview always qualify; chat only when it renders as a
    /// panel.
    /// </summary>
    internal static OverlayModulePresentation ExplainOnce(
        OverlayModulePresentation modules,
        bool chatIsPanel,
        string? hint)
    {
        // Members are explained first, so a headline they share with another
        // module is expanded on the members surface.
        var explained = new HashSet<string>(StringComparer.Ordinal);

        OverlayModuleScene Expand(OverlayModuleScene scene, bool large)
        {
            // The headline is recorded only after every other test passes. A chat that is not a
            // panel, or a message without detail, does not use up the headline for a later module.
            if (large &&
                scene.EmptyMessage is { Kind: OverlayModuleEmptyKind.Unavailable } message &&
                message.Detail is not null &&
                explained.Add(message.Headline))
            {
                return scene with
                {
                    EmptyMessage = message with
                    {
                        Expanded = true,
                        Hint = hint,
                    },
                };
            }

            return scene;
        }

        // Initializers run in the order written: Members, then Chat, then Overview. Reordering
        // them changes which module gets the expansion.
        return modules with
        {
            Members = Expand(modules.Members, large: true),
            Chat = Expand(modules.Chat, chatIsPanel),
            Overview = Expand(modules.Overview, large: true),
        };
    }

    private enum Script
    {
        Simplified,
        Traditional,
        English,
    }
}
