/*
 * Supplies the fixed list of three presence visibility modes with their user-facing name and
 * description, in the order shown; `ToString` returns `DisplayName` so list controls bound to
 * these records show the name.
 */
using GarreRa.Core.Presence;

namespace GarreRa.Desktop;

internal sealed record PlayerPresenceVisibilityOption(
    PlayerPresenceVisibilityMode Mode,
    string DisplayName,
    string Description)
{
    public override string ToString() => DisplayName;
}

internal static class PlayerPresenceVisibilityCatalog
{
    public static IReadOnlyList<PlayerPresenceVisibilityOption> Options { get; } =
    [
        new(PlayerPresenceVisibilityMode.Online, "在线", "对外显示在线；检测到游戏运行后会自动显示游戏中。"),
        new(PlayerPresenceVisibilityMode.InGame, "游戏中", "对外显示游戏中。"),
        new(PlayerPresenceVisibilityMode.Hidden, "隐身", "对外显示离线且不上传即时状态，仍可接收在线内容。"),
    ];

    /// <summary>
    /// `First` throws InvalidOperationException for a mode not in `Options`.
    /// </summary>
    public static PlayerPresenceVisibilityOption Find(PlayerPresenceVisibilityMode mode) =>
        Options.First(option => option.Mode == mode);
}
