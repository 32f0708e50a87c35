/*
 * Immutable records for what the visor overlay draws: members with place, status and vitals,
 * events with reveal, leave and tone values, and chat lines, each with an opacity.
 */
namespace GarreRa.Desktop;

internal sealed record OverlayVisorMember(string Name, string Ship, string Place, string Status,
    OverlayVisorMemberState State, bool Pinned, bool SameServer,
    OverlayVisorVitals Vitals = OverlayVisorVitals.Unknown, float Health = 0f);

internal sealed record OverlayVisorEvent(string Title, string Detail, string Time, float Reveal, float Opacity,
    float Leave = 0f, float LeaveFrom = 1f, OverlayVisorEventTone Tone = OverlayVisorEventTone.None);

internal sealed record OverlayVisorChatLine(string Who, string Text, float Opacity);

internal readonly record struct OverlayVisorModuleOpacity(
    float Text,
    float Background,
    float Decoration)
{
    /// <summary>
    /// Full sets all three opacities to 1, so text, background and decoration are drawn unfaded.
    /// </summary>
    public static readonly OverlayVisorModuleOpacity Full = new(1f, 1f, 1f);
}
