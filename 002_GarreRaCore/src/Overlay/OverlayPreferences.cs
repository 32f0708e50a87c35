/*
 * Enumerations for overlay preferences: skin, visor size, bloom, crosshair, anchors, member
 * naming, priority and scope, notification animation, chat display, startup transition style and
 * frame rate, visual theme, squad status and scene.
 */
namespace GarreRa.Core.Overlay;

public enum OverlaySkin
{
    Default = 0,
    NightShadow = 1,
    Verdict = 3,
    GaldaLia = 4,
    Visor = 5,
    Aurora = 6,
}

public enum OverlayVisorSize
{
    Small,
    Medium,
    Large,
    /// <summary>
    /// Smallest is 3 and Larger is 4, so numeric order is not size order and comparing the values
    /// does not rank sizes.
    /// </summary>
    Smallest,
    Larger,
}

public enum OverlayNightShadowBloom
{
    Off,
    Standard,
    Strong,
}

public enum OverlayCrosshairMode
{
    Cross = 0,
    Dot = 1,
    Circle = 2,
    TShape = 3,
    /// <summary>
    /// Simple and Tech start at 100, apart from the 0 to 3 range of the other modes.
    /// </summary>
    Simple = 100,
    Tech = 101,
}

public enum OverlayHorizontalAnchor
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum OverlayVerticalAnchor
{
    Top = 0,
    Middle = 1,
    Bottom = 2,
}

public enum OverlayMemberNameMode
{
    CallsignAndGameName = 0,
    CallsignOnly = 1,
    GameNameOnly = 2,
}

public enum OverlayMemberChangeKind
{
    Server = 0,
    Ship = 1,
    Place = 2,
}

public enum OverlayEventNotificationAnimationSpeed
{
    Slow = 0,
    Normal = 1,
    Fast = 2,
}

public enum OverlayChatDisplayMode
{
    MessageList = 0,
    FullScreenBarrage = 1,
    /// <summary>
    /// SidePopups has the same value as FullScreenBarrage, so the two compare equal and a stored 1
    /// cannot show which name was chosen.
    /// </summary>
    SidePopups = 1,
    Barrage = 2,
}

public enum OverlayStartupTransitionStyle
{
    BridgeTerminal = 0,
    NightShadowFlowField = 1,
    NightShadowSilentAssassination = 2,
    NightShadowBlackCurtainTear = 3,
    NightShadowBladeCurtainUnfold = 4,
    NightShadowCrimsonFold = 5,
    VerdictProtocol = 7,
    Lens = 8,
    SlowZoom = 9,
    CompositionBreak = 10,
}

public enum OverlayStartupTransitionFrameRate
{
    /// <summary>
    /// Each member's value is its frame rate, so casting to int gives frames per second.
    /// </summary>
    Fps30 = 30,
    Fps45 = 45,
    Fps60 = 60,
    Fps120 = 120,
}

public enum OverlayMemberPriorityMode
{
    Default = 0,
    Self,
    SquadCommander,
}

public enum OverlayMemberScopeMode
{
    CurrentSquad = 0,
    AllFleet,
    OtherSquads,
}
public enum OverlayVisualTheme
{
    Default = 0,
    Anvil = 1,
    Drake = 2,
    Argo = 3,
    Mirai = 4,
    Crusader = 5,
    Aegis = 6,
    Rsi = 7,
    Origin = 8,
    Aopoa = 9,
    Esperia = 10,
    Gatac = 11,
    Musashi = 12,
    NightShadow = 13,
    Verdict = 15,
}

public enum OverlaySquadStatusDisplayMode
{
    Auto = 0,
    Compact = 1,
    Detailed = 2,
}

public enum OverlayScenePreference
{
    Auto = 0,
    Fleet = 1,
    PartyRoom = 2,
}
