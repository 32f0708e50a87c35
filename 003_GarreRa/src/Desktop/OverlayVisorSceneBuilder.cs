using GarreRa.Core.Overlay;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.Desktop;

/// <summary>
/// Builds the visor's scene from what the overlay has: the workspace the host hands it (which
/// modules show, the opacity, the language, the own session from the game log), the roster of the
/// scene it shows (the one the host read for the workspace, <see cref="Roster"/>), and the own
/// health reading for the ring on the own row.
/// </summary>
internal static class OverlayVisorSceneBuilder
{
    internal static OverlayVisorScene Build(InformationOverlayRuntimeWorkspace workspace, OverlaySceneSnapshot scene,
        string? selfName, (OverlayVisorVitals Vitals, float Fill) local)
    {
        var settings = workspace.Settings;
        var zh = workspace.Language.StartsWith("zh", StringComparison.Ordinal);
        var self = selfName is null ? null : scene.Players.FirstOrDefault(p => string.Equals(p.Name, selfName, StringComparison.OrdinalIgnoreCase));
        var shard = self?.ServerShard;
        var members = scene.Players.Select(player =>
        {
            var own = ReferenceEquals(player, self);
            var sameServer = !own && PlayerSessionStatePresentation.HasRecognizedValue(shard) &&
                string.Equals(player.ServerShard, shard, StringComparison.OrdinalIgnoreCase);
            var presence = PlayerPresencePresentation.Resolve(player.SharedLiveStatusValue, player.SharedOnlineStatusValue);
            return new OverlayVisorMember(player.Name, player.Ship ?? player.RawShip ?? "", player.SharedLocation ?? player.RawLocation ?? "",
                player.RealtimeStateUnknown ? "" : presence.ToString(), State(presence), false, sameServer,
                own ? local.Vitals : OverlayVisorVitals.None, own ? local.Fill : 0f);
        }).ToArray();
        var location = workspace.Session.Location;
        var youAt = (zh ? location.ChineseName : location.EnglishName) ?? location.EnglishName ?? "";
        // An unset opacity (0) shows the visor fully.
        var opacity = settings.Opacity is > 0 and <= 1 ? (float)settings.Opacity : 1f;
        return new OverlayVisorScene(
            ShowTeam: settings.ShowMembers,
            TeamTitle: zh ? "成员" : "Members",
            Online: members.Count(m => m.State is not (OverlayVisorMemberState.Offline or OverlayVisorMemberState.Unknown)),
            InGame: members.Count(m => m.State == OverlayVisorMemberState.InGame),
            SameServer: members.Count(m => m.SameServer),
            YouAt: youAt,
            Members: members,
            PageLabel: "",
            ShowEvents: settings.ShowEventNotifications,
            EventsTitle: zh ? "事件" : "Events",
            Events: [],
            ShowChat: settings.ShowChat,
            ChatTitle: scene.Context.ChatChannelTitle ?? (zh ? "聊天" : "Chat"),
            Chat: [],
            ShowNotice: false,
            NoticeTitle: "",
            NoticeBody: "",
            NoticeTimer: "",
            NoticeHint: "",
            NoticeIsRally: false,
            DirectMessage: "",
            TeamCalm: 1, EventsCalm: 1, ChatCalm: 1, NoticeCalm: 1,
            Opacity: opacity,
            Style: OverlayVisorStyle.FromSettings(OverlayVisorStyle.StatusAccent, OverlayVisorStyle.StatusInk, default, false))
        {
            CountLabels = zh ? ["在线", "游戏中", "同服"] : ["Online", "In game", "Same server"],
            RealtimeUnknown = scene.Syncing ? (zh ? "同步中" : "Syncing") : "",
        };
    }

    /// <summary>
    /// The roster the host read for the workspace: the members module's roster (the fleet or a
    /// community its source names), each member a row with its presence, ship, location and shard,
    /// and the name of the own member; without one the scene is this machine's alone.
    /// </summary>
    internal static (OverlaySceneSnapshot Scene, string? SelfName) Roster(InformationOverlayRuntimeWorkspace workspace)
    {
        var context = OverlaySceneContext.Local(workspace.Settings.ScenePreference);
        if (workspace.Modules?.Frame?.Modules.GetValueOrDefault(OverlaySourceModule.Members) is not { Snapshot.Community: { } roster })
            return (new([], false, context), null);
        var players = roster.Members.Select(static member => new PlayerRow(member.Callsign)
        {
            SharedOnlineStatusValue = member.Presence, Ship = member.Ship, SharedLocation = member.Location, ServerShard = member.ServerShard,
        }).ToArray();
        return (new(players, false, context), roster.Members.FirstOrDefault(static member => member.IsSelf)?.Callsign);
    }

    /// <summary>The row state of a presence: in game (also paused, in a station or city), in the app only, away, or offline.</summary>
    internal static OverlayVisorMemberState State(PlayerPresenceKind presence) => presence switch
    {
        PlayerPresenceKind.InGame or PlayerPresenceKind.Paused or PlayerPresenceKind.InStation or PlayerPresenceKind.CityFlowParticipation => OverlayVisorMemberState.InGame,
        PlayerPresenceKind.AppOnline or PlayerPresenceKind.Online => OverlayVisorMemberState.AppOnly,
        PlayerPresenceKind.Away => OverlayVisorMemberState.Away,
        PlayerPresenceKind.Offline => OverlayVisorMemberState.Offline,
        _ => OverlayVisorMemberState.Unknown,
    };
}
