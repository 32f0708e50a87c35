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
    // ---- own account presentation and profile ----

    public Task<object> ReadAvatarAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<object>();
    public Task<object> UpdateAvatarAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> UpdateCallSignAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SubmitAchievementIdeaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> DailySupportAsync(BridgeAccountContext context, JsonElement payload, bool claim, CancellationToken token) => Unavailable<object>();
    public Task<AccountBridgeProfileProjection> GetProfileAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<AccountBridgeProfileProjection>();
    public Task<AccountBridgeProfileProjection> PatchPreferencesAsync(BridgeAccountContext context, AccountBridgePreferencePatch patch, CancellationToken token) => Unavailable<AccountBridgeProfileProjection>();
    public Task<bool> ClearProfileCacheAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<bool>();
    public Task<PersonalProfileDocumentContract> GetPersonalProfileAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<PersonalProfileDocumentContract>();
    public Task<PersonalProfileDocumentContract> UpdatePersonalProfileAsync(BridgeAccountContext context, PersonalProfilePresentationUpdateContract update, CancellationToken token) => Unavailable<PersonalProfileDocumentContract>();
    public Task<PersonalProfileDocumentContract> UpdatePagePresentationAsync(BridgeAccountContext context, PersonalProfilePageEditContract edit, CancellationToken token) => Unavailable<PersonalProfileDocumentContract>();
    public Task<object> ReadAccountFactsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ProfileVisibilityAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token) => Unavailable<object>();
    public Task<object> ProfileBackgroundAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token) => Unavailable<object>();

    // ---- other players ----

    public Task<VisitorPersonalProfileResult> ReadMemberPersonalProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<VisitorPersonalProfileResult>();
    public Task<VisitorPersonalProfileResult> ReadUserProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<VisitorPersonalProfileResult>();
    public Task<object> ReadUserSocialAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();

    // ---- inbox and account safety ----

    public Task<object> ReadNotificationInboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> MarkNotificationInboxReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadAccountSafetyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SubmitAccountAppealAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();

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

    // ---- the official fleet ----

    public Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<AccountBridgeOfficialFleetProjection>();
    public Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetIdentityAsync(BridgeAccountContext context, CancellationToken token) => Unavailable<AccountBridgeOfficialFleetProjection>();
    public Task<object> GetOfficialFleetMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> GetOfficialFleetRuntimeMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> OfficialFleetCommunicationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> OfficialFleetRallyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> WaitOfficialFleetActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> WaitOfficialFleetRuntimeActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReportOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetShipImageReportStatusAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetHangarSharingPageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> SaveOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetAnnouncementEditorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ManageOfficialFleetAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetAnnouncementOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ManageOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetRoleTemplateOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ReadOfficialFleetGovernanceContextAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> ActivateOfficialFleetGovernanceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> RevokeOfficialFleetGovernanceActivationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) => Unavailable<object>();
    public Task<object> OfficialFleetGovernanceManagementAsync(BridgeAccountContext context, JsonElement payload, string action, CancellationToken token) => Unavailable<object>();
}
