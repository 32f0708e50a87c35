using System.Text.Json;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The areas whose own issues fill them. Until then they answer bridge.capability_unavailable, and
/// the start enables none of their requests.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    // ---- friends, direct messages and social privacy ----

    public Task<object> ReadFriendsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ExecuteFriendAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> WaitSocialActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadDirectMessagesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SendDirectMessageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> MarkDirectMessagesReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();


    // ---- party rooms ----

    public Task<object> GetPartyRoomsAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<object>();
    public Task<object> ExecutePartyRoomAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
}
