using System.Net;
using System.Text.Json;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Friends;
using GarreRa.NativeBridge;
using FriendSharedFields = GarreRa.Core.Presence.PlayerSharedStateFields;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// What the signed-in account is doing now, as this host sees it, for one owner and generation:
/// whether its game identity is confirmed, its presence and what the running game's log said.
/// </summary>
internal sealed record PrivacyPublicationInput(
    BridgeAccountContext Owner,
    long Generation,
    bool IdentityConfirmed,
    PlayerPresenceKind Presence,
    Presence.GameLogSessionSnapshot Session);

/// <summary>
/// One look at the publication: the input, the revision and fields of the sharing settings, whether
/// publishing is allowed now and the visibility chosen.
/// </summary>
internal sealed record FriendSharingPublicationSnapshot(
    PrivacyPublicationInput Input,
    long Revision,
    FriendSharedFields Fields,
    bool Enabled,
    PlayerPresenceVisibilityMode Visibility);

/// <summary>
/// The relay's friend sharing: its settings (which fields friends see) and the live publication,
/// written as start, publish, stop and offline.
/// </summary>
internal interface IFriendSharingRemote
{
    Task<FriendSharingRemoteSnapshot> ReadFriendSharingAsync(BridgeAccountContext owner, long generation, CancellationToken token);

    Task<FriendSharingRemoteSnapshot> SaveFriendSharingAsync(BridgeAccountContext owner, long generation, long revision,
        string operation, FriendSharedFields fields, CancellationToken token);

    Task<EventFeedReceipt> WriteFriendLiveAsync(PrivacyPublicationInput input, string action, long revision, string? session,
        long sequence, FriendSharedWire? source, CancellationToken token);
}

/// <summary>
/// The live publication of one owner: a started session carries the shared fields of the latest
/// look, each change published once with the next sequence; a look that is not enabled, or shares
/// no field, stops the session. The caller serializes the calls.
/// </summary>
internal sealed class FriendSharingPublication(
    Func<FriendSharingPublicationSnapshot?> snapshot,
    Func<FriendSharingPublicationSnapshot, CancellationToken, Task<EventFeedReceipt>> start,
    Func<FriendSharingPublicationSnapshot, string, long, FriendSharedWire, CancellationToken, Task> publish,
    Func<FriendSharingPublicationSnapshot, string, CancellationToken, Task> stop)
{
    private FriendSharingPublicationSnapshot? _started;
    private string? _session;
    private long _sequence;
    private FriendSharedWire? _published;

    internal async Task TickAsync(CancellationToken token)
    {
        var current = snapshot();
        if (current is not { Enabled: true } || Source(current) is not { } source)
        {
            await StopAsync(token).ConfigureAwait(false);
            return;
        }
        // Another owner or settings revision starts a new session.
        if (_session is null || _started!.Input.Owner != current.Input.Owner || _started.Input.Generation != current.Input.Generation
            || _started.Revision != current.Revision)
        {
            await StopAsync(token).ConfigureAwait(false);
            var receipt = await start(current, token).ConfigureAwait(false);
            (_started, _session, _sequence, _published) = (current, receipt.SessionId, receipt.Sequence, null);
        }
        if (source == _published) return;
        await publish(current, _session, _sequence + 1, source, token).ConfigureAwait(false);
        (_sequence, _published) = (_sequence + 1, source);
    }

    /// <summary>
    /// Ends the started session, if any; it counts as ended even when the relay could not be told.
    /// </summary>
    internal async Task StopAsync(CancellationToken token)
    {
        if (_session is not { } session) return;
        var started = _started!;
        (_session, _published) = (null, null);
        await stop(started, session, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The fields the settings share of what the input says; null when none is shared.
    /// </summary>
    private static FriendSharedWire? Source(FriendSharingPublicationSnapshot look)
    {
        if ((look.Fields & (FriendSharedFields.Presence | FriendSharedFields.Ship | FriendSharedFields.Location | FriendSharedFields.Server)) == 0)
            return null;
        var session = look.Input.Session;
        var presence = PlayerPresence.DecideSharing(look.Input.Presence, look.Visibility);
        bool Shares(FriendSharedFields field) => look.Fields.HasFlag(field);
        return new FriendSharedWire(
            Presence: Shares(FriendSharedFields.Presence) && presence.CanPublishRealtime
                ? JsonNamingPolicy.CamelCase.ConvertName(presence.Shown.ToString()) : null,
            ServerRegion: Shares(FriendSharedFields.Server) ? session.Server.Region : null,
            Ship: Shares(FriendSharedFields.Ship) ? session.Ship.Key : null,
            Location: Shares(FriendSharedFields.Location) ? session.Location.EnglishName : null);
    }

    /// <summary>
    /// A failure worth trying again on the next tick: no answer, a busy or failing relay, or a
    /// retryable account error; never the caller's own cancellation.
    /// </summary>
    internal static bool IsTransient(Exception error, CancellationToken token) => !token.IsCancellationRequested && error switch
    {
        AccountBridgeHostException host => host.Retryable,
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: { } status } => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            || (int)status >= 500,
        TaskCanceledException or IOException => true,
        _ => false,
    };
}
