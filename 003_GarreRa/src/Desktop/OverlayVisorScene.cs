/*
 * An immutable snapshot of what the desktop overlay shows at one moment: team counts and members,
 * the event, chat and notice panels with their visibility flags and titles, per-panel calm values
 * and overall opacity. Positional parameters carry the content. Init-only properties carry layout
 * and sizing defaults, which a with-expression or initializer can override one by one.
 */
using GarreRa.Core.Overlay;
using System.Windows;

namespace GarreRa.Desktop;

internal sealed record OverlayVisorScene(
    bool ShowTeam,
    string TeamTitle,
    int Online,
    int InGame,
    int SameServer,
    string YouAt,
    IReadOnlyList<OverlayVisorMember> Members,
    string PageLabel,
    bool ShowEvents,
    string EventsTitle,
    IReadOnlyList<OverlayVisorEvent> Events,
    bool ShowChat,
    string ChatTitle,
    IReadOnlyList<OverlayVisorChatLine> Chat,
    bool ShowNotice,
    string NoticeTitle,
    string NoticeBody,
    string NoticeTimer,
    string NoticeHint,
    bool NoticeIsRally,
    string DirectMessage,
    float TeamCalm,
    float EventsCalm,
    float ChatCalm,
    float NoticeCalm,
    float Opacity,
    OverlayVisorStyle Style)
{
    /// <summary>
    /// Each instance builds its own dictionary from OverlayVisorLayout.DefaultLayout, keeping the
    /// keys and passing every value through OverlayVisorSpot.At.
    /// </summary>
    public IReadOnlyDictionary<string, OverlayVisorSpot> Spots { get; init; } =
        OverlayVisorLayout.DefaultLayout.ToDictionary(kv => kv.Key, kv => OverlayVisorSpot.At(kv.Value));

    public bool MembersAutoWidth { get; init; } = true;

    /// <summary>
    /// Negative and positive infinity together give an unbounded interval unless a caller sets
    /// either end.
    /// </summary>
    public double OpenAt { get; init; } = double.NegativeInfinity;
    public double CloseAt { get; init; } = double.PositiveInfinity;
    public bool MembersAutoHeight { get; init; }
    public bool? EventsPlaced { get; init; }
    public IReadOnlyDictionary<string, OverlayVisorModuleOpacity> ModuleOpacity { get; init; }
        = new Dictionary<string, OverlayVisorModuleOpacity>();
    public bool? ChatPlaced { get; init; }
    public string TeamCount { get; init; } = "";

    /// <summary>
    /// An empty TeamCount yields TeamTitle alone; for example, TeamTitle "Team" with TeamCount "3"
    /// yields "Team · 3".
    /// </summary>
    public string TeamHeading =>
        TeamCount.Length == 0 ? TeamTitle : TeamTitle + " · " + TeamCount;

    public float MembersWidth { get; init; } = 364;
    public float MembersHeight { get; init; } = 394;

    public bool EventsAutoWidth { get; init; } = true;
    public bool ChatAutoWidth { get; init; } = true;
    public float EventsWidth { get; init; } = 364;
    public float ChatWidth { get; init; } = 364;
    public int EventsCount { get; init; } = 3;
    public int ChatCount { get; init; } = 4;
    public bool ChatPlate { get; init; } = true;

    /// <summary>
    /// The defaults read online, in game and same server, the same order as Online, InGame and
    /// SameServer.
    /// </summary>
    public IReadOnlyList<string> CountLabels { get; init; } =
        ["在线", "游戏中", "同服"];

    public string RealtimeUnknown { get; init; } = "";
    public bool RallyBottom { get; init; }

    public OverlayVisorSpot Badge { get; init; } = OverlayVisorSpot.At("dm");
}
