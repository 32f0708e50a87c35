/*
 * Defines the records and reader contract behind the overlay's community view: member rows,
 * selectable targets, and a reader that lists targets and loads one target's content. Implementers
 * need only the target list and three-argument content read; the other two reads fall back to it.
 */
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;

public sealed record InformationOverlayCommunityMember(string GameId,
    string Callsign,
    string Role,
    string Presence,
    string Ship,
    string Location,
    string ServerRegion,
    bool IsSelf)
{
    public string PreferenceKey { get; init; }

    public string ServerShard { get; init; }

    public string LocationHiddenReason { get; init; }

    public bool ArrivalPendingConfirmation { get; init; }

    public string ArrivalTargetCode { get; init; }
}

internal sealed record OverlayCommunityTarget(string Code, string Name, string Reference);

internal interface IOverlayCommunityReader
{
    Task<IReadOnlyList<OverlayCommunityTarget>> ReadTargetsAsync(BridgeAccountContext owner, CancellationToken token);

    Task<InformationOverlayCommunityContent> ReadContentAsync(BridgeAccountContext owner,
        OverlayCommunityTarget target,
        CancellationToken token);

    /// <summary>
    /// By default rosterReady is never invoked, so results arrive only through the returned task.
    /// </summary>
    Task<InformationOverlayCommunityContent> ReadContentAsync(BridgeAccountContext owner,
        OverlayCommunityTarget target,
        Action<InformationOverlayCommunityContent> rosterReady,
        CancellationToken token)
        => ReadContentAsync(owner, target, token);

    Task<InformationOverlayCommunityContent> ReadRosterAsync(BridgeAccountContext owner,
        OverlayCommunityTarget target,
        CancellationToken token)
        => ReadContentAsync(owner, target, token);
}

internal sealed record OverlayActivityCursor(string Instance = "",
    long Version = -1,
    bool PresenceEvents = false)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless set by an
    /// initializer or with expression.
    /// </summary>
    internal OverlayActivityCursor FleetCommunication { get; init; }
}
