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

    // ---- communities ----

    public Task<object> ReadCommunitiesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ExecuteCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> GetCommunityCreationOptionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> CreateCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityWorkspaceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityLogsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> DeleteCommunityLogAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityDisbandAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> DisbandCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityChatDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SendCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> MarkCommunityChatReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityAnnouncementDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ManageCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReportCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityMediaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ManageCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityMemberRemovalAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> RemoveCommunityMemberAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityOwnershipTransferAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> TransferCommunityOwnershipAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityOwnershipExitAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> LeaveCommunityWithSuccessorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> PreviewCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> AcceptCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SendCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ResumeCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadCommunityInvitationOutboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> WaitCommunityActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();

    // ---- party rooms ----

    public Task<object> GetPartyRoomsAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<object>();
    public Task<object> ExecutePartyRoomAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
}
