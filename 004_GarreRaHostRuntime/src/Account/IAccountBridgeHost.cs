/*
 * Declares the contract between the account bridge dispatcher and whatever supplies account data.
 * It opens with a session block: a generation counter, the current context, a change event,
 * sign-in and sign-out. Then come area groups whose members mostly take the matched context, the
 * request payload as an unparsed JsonElement and a cancellation token. Calls run from the
 * dispatcher into the host, while AccountChanged runs the other way and carries the new
 * generation. A context-scoped call therefore needs a matched account first, from LoginAsync,
 * LoginLegacyAsync or an existing session. Since payloads arrive raw, each host member has to read
 * and check its own fields.
 */
using System.Text.Json;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The account source behind <see cref="AccountBridgeDispatcher"/>. Every call but sign-in, legacy
/// sign-in and password recovery is scoped to the active account's context, which the dispatcher
/// has already matched. Results the dispatcher passes through unchanged are typed object. A host
/// that does not serve an area throws <c>AccountBridgeHostException("bridge.capability_unavailable")</c>
/// from its members; the start enables only the requests of the areas its host serves.
/// </summary>
internal interface IAccountBridgeHost
{
    // ---- session ----

    /// <summary>
    /// Advances on every sign-in and sign-out; requests and events of another generation are stale.
    /// </summary>
    long Generation { get; }
    /// <summary>
    /// Nullable. The dispatcher compares a request against this before calling any context-scoped
    /// member, so those members get a non-null context, except RedeemLegacyEntitlementsAsync, whose
    /// parameter stays nullable.
    /// </summary>
    BridgeAccountContext? CurrentContext { get; }
    /// <summary>
    /// Raised with the new generation once the signed-in account changed.
    /// </summary>
    event Action<long>? AccountChanged;
    /// <summary>
    /// Read-only in this contract: the host reports it and no member here changes it.
    /// </summary>
    bool SupportsConcurrentReads { get; }
    /// <summary>
    /// Takes no context, unlike the area members below, so it can run before any account has been
    /// matched. Its answer is a typed session projection, not a pass-through object.
    /// </summary>
    Task<AccountBridgeSessionProjection> GetCurrentAsync(CancellationToken token);
    /// <summary>
    /// Also context-free, and it carries no payload or generation, unlike LoginLegacyAsync.
    /// </summary>
    Task<AccountBridgeSessionProjection> LoginAsync(CancellationToken token);
    /// <summary>
    /// The only member without a CancellationToken, so the caller has no token with which to cancel
    /// this call itself.
    /// </summary>
    Task CancelLoginAsync();
    /// <summary>
    /// Takes the matched context explicitly instead of reading CurrentContext, and returns no
    /// projection.
    /// </summary>
    Task LogoutAsync(BridgeAccountContext context, CancellationToken token);

    // ---- the older account kind ----

    Task<object> LoginLegacyAsync(JsonElement payload, long generation, CancellationToken token);
    /// <summary>
    /// Scoped by an account name string instead of a context, and the name travels apart from the
    /// JSON payload.
    /// </summary>
    Task<object> RecoverPasswordAsync(string name, JsonElement payload, CancellationToken token);
    /// <summary>
    /// The only area member whose context is nullable, so an implementation has to cope with a call
    /// that has no matched account.
    /// </summary>
    Task<object> RedeemLegacyEntitlementsAsync(BridgeAccountContext? context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// This and the next two share AccountBridgeCompatibilityProjection as their result, so a
    /// caller reads the same shape after a query, a link or a create.
    /// </summary>
    Task<AccountBridgeCompatibilityProjection> GetCompatibilityStateAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// credential is nullable, so a host must give an outcome for a link that arrives with no
    /// legacy credential.
    /// </summary>
    Task<AccountBridgeCompatibilityProjection> LinkLegacyAccountAsync(BridgeAccountContext context, AccountBridgeLegacyCredential? credential, CancellationToken token);
    Task<AccountBridgeCompatibilityProjection> CreateCompatibilityIdentityAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Read, retry and acknowledge take the same context and payload pair and return object, which
    /// leaves the shape of the migration state to the host.
    /// </summary>
    Task<object> ReadLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> RetryLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> AcknowledgeLegacyMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Preview, confirm and read all return LegacyProfileMigrationView, so one view type describes
    /// a profile migration at each of those steps.
    /// </summary>
    Task<LegacyProfileMigrationView> PreviewProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<LegacyProfileMigrationView> ConfirmProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<LegacyProfileMigrationView> ReadProfileMigrationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- the in-game identity ----

    Task<AccountBridgeIdentityProjection> GetGameIdentityPolicyAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Prepare takes no payload while confirm and cancel do, so anything needed to confirm or
    /// cancel a prepared change has to come back in that payload.
    /// </summary>
    Task<object> PrepareHandleChangeAsync(BridgeAccountContext context, CancellationToken token);
    Task<object> ConfirmHandleChangeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> CancelHandleChangeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Sits with the identity calls and, like most area members, returns object from a raw payload.
    /// </summary>
    Task<object> RefreshRsiDataAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- own account presentation and profile ----

    Task<object> ReadAvatarAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Takes a payload, whereas ReadAvatarAsync above takes only the context.
    /// </summary>
    Task<object> UpdateAvatarAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> UpdateCallSignAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SubmitAchievementIdeaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// claim selects which of two behaviours this single member runs, so a host serves both through
    /// one implementation.
    /// </summary>
    Task<object> DailySupportAsync(BridgeAccountContext context, JsonElement payload, bool claim, CancellationToken token);
    /// <summary>
    /// The profile read and the preference patch both return AccountBridgeProfileProjection, so a
    /// patch answers with a profile projection.
    /// </summary>
    Task<AccountBridgeProfileProjection> GetProfileAsync(BridgeAccountContext context, CancellationToken token);
    Task<AccountBridgeProfileProjection> PatchPreferencesAsync(BridgeAccountContext context, AccountBridgePreferencePatch patch, CancellationToken token);
    /// <summary>
    /// The only member in this contract that returns bool.
    /// </summary>
    Task<bool> ClearProfileCacheAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// The personal profile read and both updates return PersonalProfileDocumentContract. The
    /// updates take typed contracts instead of a JsonElement, so their input is already parsed when
    /// it reaches the host.
    /// </summary>
    Task<PersonalProfileDocumentContract> GetPersonalProfileAsync(BridgeAccountContext context, CancellationToken token);
    Task<PersonalProfileDocumentContract> UpdatePersonalProfileAsync(BridgeAccountContext context, PersonalProfilePresentationUpdateContract update, CancellationToken token);
    Task<PersonalProfileDocumentContract> UpdatePagePresentationAsync(BridgeAccountContext context, PersonalProfilePageEditContract edit, CancellationToken token);
    Task<object> ReadAccountFactsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// save picks which of the member's two behaviours runs, the same flag pattern as
    /// DailySupportAsync's claim and ProfileBackgroundAsync below.
    /// </summary>
    Task<object> ProfileVisibilityAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token);
    Task<object> ProfileBackgroundAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token);

    // ---- other players ----

    Task<VisitorPersonalProfileResult> ReadMemberPersonalProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Both return VisitorPersonalProfileResult, whose account facts and trade window may be null.
    /// </summary>
    Task<VisitorPersonalProfileResult> ReadUserProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Unlike the two above, returns object, so the social view's shape is the host's choice.
    /// </summary>
    Task<object> ReadUserSocialAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- friends, direct messages and social privacy ----

    Task<object> ReadFriendsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// One member covers friend operations, so any choice among them can only come from the payload
    /// or the host's own state.
    /// </summary>
    Task<object> ExecuteFriendAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// The token is its only cancellation input, as for the other Wait members of this contract.
    /// </summary>
    Task<object> WaitSocialActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Read, send and mark-read take the same context and payload pair, so which conversation or
    /// message is meant can only come from the payload.
    /// </summary>
    Task<object> ReadDirectMessagesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SendDirectMessageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> MarkDirectMessagesReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// The privacy members come as read and save pairs for direct messages, friend requests and
    /// recently played, all with identical signatures.
    /// </summary>
    Task<object> ReadDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- inbox and account safety ----

    Task<object> ReadNotificationInboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Inbox read and mark-read pair like the direct message members above.
    /// </summary>
    Task<object> MarkNotificationInboxReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Safety read and appeal submit both return object and take a raw payload.
    /// </summary>
    Task<object> ReadAccountSafetyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SubmitAccountAppealAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- communities ----

    Task<object> ReadCommunitiesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// A single execute member for community actions; as with ExecuteFriendAsync, the action can
    /// only come from the payload or host state.
    /// </summary>
    Task<object> ExecuteCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Creation options and creation are separate calls, both raw payload in and object out.
    /// </summary>
    Task<object> GetCommunityCreationOptionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> CreateCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityWorkspaceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityLogsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> DeleteCommunityLogAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityDisbandAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Disband has a separate read member before it, following the read-then-act pairing used
    /// across this group.
    /// </summary>
    Task<object> DisbandCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityChatDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SendCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> MarkCommunityChatReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityAnnouncementDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ManageCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReportCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityMediaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ManageCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Member role, removal and ownership transfer all follow the same read member then act member
    /// pairing.
    /// </summary>
    Task<object> SaveCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityMemberRemovalAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> RemoveCommunityMemberAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityOwnershipTransferAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> TransferCommunityOwnershipAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityOwnershipExitAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> LeaveCommunityWithSuccessorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Preview, accept, send and resume are four separate members for invites, each with the same
    /// signature.
    /// </summary>
    Task<object> PreviewCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> AcceptCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SendCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ResumeCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadCommunityInvitationOutboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Another Wait member whose only cancellation input is the token.
    /// </summary>
    Task<object> WaitCommunityActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);

    // ---- the official fleet ----

    Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Fleet and fleet identity share AccountBridgeOfficialFleetProjection and take no payload,
    /// unlike the rest of this group.
    /// </summary>
    Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetIdentityAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Members and runtime members are separate calls returning object.
    /// </summary>
    Task<object> GetOfficialFleetMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> GetOfficialFleetRuntimeMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> OfficialFleetCommunicationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> OfficialFleetRallyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Two Wait members here, one for fleet activity and one for runtime activity, each with its
    /// own token.
    /// </summary>
    Task<object> WaitOfficialFleetActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> WaitOfficialFleetRuntimeActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Image read, report and report status form a trio, with status as a separate read.
    /// </summary>
    Task<object> ReadOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReportOfficialFleetShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetShipImageReportStatusAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Hangar sharing has a read, a paged read and a save, the paged read being a distinct member.
    /// </summary>
    Task<object> ReadOfficialFleetHangarSharingPageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> SaveOfficialFleetHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetAnnouncementEditorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ManageOfficialFleetAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetAnnouncementOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ManageOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetRoleTemplateOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> ReadOfficialFleetGovernanceContextAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// Activation and its revocation are separate members, next to the governance context read
    /// before them.
    /// </summary>
    Task<object> ActivateOfficialFleetGovernanceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    Task<object> RevokeOfficialFleetGovernanceActivationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
    /// <summary>
    /// action is the request name without its officialFleet. prefix, for example "assignRole".
    /// </summary>
    Task<object> OfficialFleetGovernanceManagementAsync(BridgeAccountContext context, JsonElement payload, string action, CancellationToken token);

    // ---- party rooms ----

    Task<object> GetPartyRoomsAsync(BridgeAccountContext context, CancellationToken token);
    /// <summary>
    /// Takes a payload, while GetPartyRoomsAsync above takes only the context.
    /// </summary>
    Task<object> ExecutePartyRoomAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token);
}
