/*
 * Serves the organization-governance requests of the bridge: each request first confirms that the
 * payload's sourceRef names the account's current fleet, reads the fleet service's governance
 * state into an authorization context, and asks the Core policy for a decision. Policy writes go
 * through GovernAsync, which checks the caller's expectedRevision, throws on any decision that is
 * not Allowed, posts to the service and answers a freshly read view. Role template operations
 * instead run inside a per-account recovery journal keyed by requestId. There a record moves from
 * prepared to sendStarted and then to accepted, rejected or unknown, so a repeated request answers
 * the kept outcome. Payload fields are read through Read and Optional, which turn absent or
 * malformed values into official_fleet.invalid_request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Organizations;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.OfficialFleet;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The official fleet's governance: who may do what in the organization. The fleet service keeps
/// the authorization state and what it observed of each member (membership and rank proof); every
/// decision is the Core organization policy's, made here before anything is written, so a member
/// without the rank or grant is refused without a call. A policy write names the revision it was
/// made against and is refused with official_fleet.policy_changed once the policy moved on.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and enums travel as their
    /// names; the same options also feed Hash, so changing them changes the ScopeKey and
    /// AuthorityBinding values kept in journal intents.
    /// </summary>
    private static readonly JsonSerializerOptions GovernanceJson = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private sealed record FleetGovernanceMember(long MemberId, string Callsign, int RankValue, OrganizationMembershipEvidence Membership,
        OrganizationRootEligibilityEvidence Root);

    /// <summary>
    /// Shape of the service's governance reply; Actor and Root are the calling account's own
    /// membership and rank evidence, and Members may include the account itself, which
    /// ReadGovernanceAsync leaves out of the context's other-member lists.
    /// </summary>
    private sealed record FleetGovernanceWire(OrganizationMembershipEvidence Actor, OrganizationRootEligibilityEvidence Root,
        OrganizationAuthorizationSnapshot Policy, Dictionary<string, OfficialRoleMetadataValue?> RoleMetadata, FleetGovernanceMember[] Members);

    /// <summary>
    /// The authorization state read for one request; Context judges the account's actions, with the
    /// other known members' evidence for the grants that rest on them.
    /// </summary>
    private sealed record FleetGovernance(FenlariaOAuthSession Session, FleetMembership Fleet, FleetGovernanceWire Wire,
        OrganizationAuthorizationContext Context);

    /// <summary>
    /// A plain read: no decision is enforced here, and every decision appears in the view for the
    /// front end to show.
    /// </summary>
    public async Task<object> ReadOfficialFleetGovernanceContextAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        GovernanceView(await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false));

    /// <summary>
    /// The verified leader (rank 1) activates its authority before it delegates anything.
    /// </summary>
    public Task<object> ActivateOfficialFleetGovernanceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        GovernAsync(context, payload, "activate", governance =>
            (OrganizationAuthorizationPolicy.EvaluateRootControl(governance.Context, OrganizationRootControl.Activate), []), token);

    /// <summary>
    /// Withdrawing an activation is judged as the Recover root control; the body starts empty and
    /// GovernAsync adds sid, expectedRevision and requestId.
    /// </summary>
    public Task<object> RevokeOfficialFleetGovernanceActivationAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        GovernAsync(context, payload, "revokeActivation", governance =>
            (OrganizationAuthorizationPolicy.EvaluateRootControl(governance.Context, OrganizationRootControl.Recover), []), token);

    public async Task<object> OfficialFleetGovernanceManagementAsync(BridgeAccountContext context, JsonElement payload, string action,
        CancellationToken token)
    {
        switch (action)
        {
            // Answers the built-in defaults when the policy carries no rank table, with isDefault
            // telling the two cases apart; no decision about the actor's rights is taken for this
            // read.
            case "readRankPolicy":
            {
                var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
                return new
                {
                    schemaVersion = 1, sourceRef = governance.Fleet.SourceRef, revision = governance.Context.Policy.Revision,
                    rankPermissions = governance.Context.Policy.RankPermissions ?? OrganizationRankPermissions.Defaults,
                    isDefault = governance.Context.Policy.RankPermissions is null,
                };
            }
            case "writeRankPolicy":
                // The rows are read and checked before any service call, so a malformed table
                // fails with invalid_request even for an account that could not manage the policy.
                var rows = Read<OrganizationRankPermission[]>(payload, "rankPermissions");
                if (!OrganizationRankPermissions.Valid(rows)) throw new AccountBridgeHostException("official_fleet.invalid_request");
                return await GovernAsync(context, payload, "rankPolicy", governance =>
                    (OrganizationAuthorizationPolicy.EvaluateManagement(governance.Context), new() { ["rankPermissions"] = rows }), token)
                    .ConfigureAwait(false);
            case "readMemberRoles":
            {
                var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
                // Revoked grants are hidden; a member's roles are matched by membership subject,
                // so a grant whose subject matches no listed member is not shown at all.
                var grants = (governance.Context.Policy.Grants ?? []).Where(grant => !grant.Revoked).ToArray();
                return new
                {
                    schemaVersion = 1, sourceRef = governance.Fleet.SourceRef, revision = governance.Context.Policy.Revision,
                    members = governance.Wire.Members.Select(member => new
                    {
                        memberRef = MemberRef(governance.Fleet, member.MemberId),
                        handle = member.Callsign,
                        rankValue = member.RankValue,
                        roles = grants.Where(grant => grant.Subject == member.Membership.Subject)
                            .Select(grant => new { grantId = grant.Id, roleKey = grant.RoleKey }).ToArray(),
                    }).ToArray(),
                };
            }
            case "assignRole":
                return await GovernAsync(context, payload, "grant", governance =>
                {
                    var policy = governance.Context.Policy;
                    // The target is the listed member whose computed memberRef equals the
                    // payload's; an unknown memberRef or roleKey throws invalid_request before any
                    // decision is taken.
                    var target = governance.Wire.Members.SingleOrDefault(member => MemberRef(governance.Fleet, member.MemberId) == FleetText(payload, "memberRef"))
                        ?? throw new AccountBridgeHostException("official_fleet.invalid_request");
                    var role = (policy.Roles ?? []).SingleOrDefault(role => role.Key == FleetText(payload, "roleKey"))
                        ?? throw new AccountBridgeHostException("official_fleet.invalid_request");
                    // The grant rests on the leader's own live activation; without one the
                    // delegation decision refuses it.
                    if ((policy.Activations ?? []).SingleOrDefault(a => !a.Revoked && a.Subject == governance.Context.Actor.Subject) is not { } activation)
                        return (OrganizationAuthorizationPolicy.EvaluateRootControl(governance.Context, OrganizationRootControl.Delegate), []);
                    // The grant gets a fresh id of 32 hex digits, version 1, the target's current
                    // membership epoch and the role's permission version, and it carries only the
                    // permissions the role marks usable, each with CanDelegate forced off.
                    var grant = new OrganizationGrant(Guid.NewGuid().ToString("N"), 1, policy.Scope!, target.Membership.Subject,
                        target.Membership.MembershipEpoch, role.Key, role.PermissionVersion,
                        [.. role.Permissions.Where(p => p.CanUse).Select(p => p with { CanDelegate = false })],
                        RootActivationId: activation.Id, RootActivationVersion: activation.Version);
                    return (OrganizationAuthorizationValidation.ValidateGrant(governance.Context, policy.Revision, grant, target.Membership).Decision,
                        new() { ["grant"] = grant });
                }, token).ConfigureAwait(false);
            case "revokeRole":
                return await GovernAsync(context, payload, "revokeGrants", governance =>
                {
                    // The policy decides which grants the revoke touches, and those ids, not only
                    // the requested one, go into the body.
                    var change = OrganizationAuthorizationValidation.ValidateRevoke(governance.Context, governance.Context.Policy.Revision,
                        FleetText(payload, "grantId"));
                    return (change.Decision, new() { ["grantIds"] = change.AffectedGrantIds });
                }, token).ConfigureAwait(false);
            case "updateRolePermissions":
                return await GovernAsync(context, payload, "role", governance =>
                {
                    var role = (governance.Context.Policy.Roles ?? []).SingleOrDefault(role => role.Key == FleetText(payload, "roleKey"))
                        ?? throw new AccountBridgeHostException("official_fleet.invalid_request");
                    var permissions = Read<OrganizationCapabilityPermission[]>(payload, "permissions");
                    // When enabled is absent, the role keeps its current state.
                    var enabled = payload.TryGetProperty("enabled", out var value) ? value.GetBoolean() : role.Enabled;
                    // The permission version moves only when something differs: with role
                    // permissions [A, B], sending [B, A] leaves it as it is, while [A, C] or a
                    // flipped enabled raises it, for example from 3 to 4.
                    var changed = role.Enabled != enabled || role.Permissions.Count != permissions.Length || !role.Permissions.All(permissions.Contains);
                    var proposed = role with { PermissionVersion = role.PermissionVersion + (changed ? 1 : 0), Enabled = enabled, Permissions = permissions };
                    var change = OrganizationAuthorizationValidation.ValidateRoleChange(governance.Context, governance.Context.Policy.Revision, proposed);
                    // The role's grants are bound to its new permission version, each keeping its own ceiling.
                    var grants = change.RequiresGrantRevalidation
                        ? (governance.Context.Policy.Grants ?? []).Where(grant => change.AffectedGrantIds.Contains(grant.Id))
                            .Select(grant => grant.RoleKey == role.Key ? grant with { RolePermissionVersion = proposed.PermissionVersion } : grant).ToArray()
                        : [];
                    return (change.Decision, new()
                    {
                        ["role"] = RoleWire(proposed, governance.Wire.RoleMetadata.GetValueOrDefault(role.Key)),
                        ["grants"] = grants,
                    });
                }, token).ConfigureAwait(false);
            case "readGovernanceAudit":
            {
                var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
                // Reading the audit is itself a capability use; a refusal throws through
                // RequireAllowed before the service is asked.
                RequireAllowed(OrganizationAuthorizationPolicy.EvaluateUse(governance.Context, OrganizationCapabilityCatalog.ViewAudit));
                var audit = await FleetCallAsync(governance.Session, HttpMethod.Get, "governance/audit?sid=" + Uri.EscapeDataString(governance.Fleet.Sid),
                    null, token).ConfigureAwait(false);
                return new { schemaVersion = 1, sourceRef = governance.Fleet.SourceRef, entries = audit.GetProperty("entries") };
            }
            case "readGovernanceOutcome":
            {
                // Asks only for the stored state of an earlier request by its requestId; no
                // governance read or policy decision precedes it, only the current-fleet check.
                var session = RequireSession(context);
                var fleet = await RequireCurrentFleetAsync(session, payload, token).ConfigureAwait(false);
                var outcome = await FleetCallAsync(session, HttpMethod.Get, $"governance/outcome?sid={Uri.EscapeDataString(fleet.Sid)}"
                    + $"&requestId={Uri.EscapeDataString(FleetText(payload, "requestId"))}", null, token).ConfigureAwait(false);
                return new { schemaVersion = 1, sourceRef = fleet.SourceRef, requestId = FleetText(payload, "requestId"),
                    state = outcome.GetProperty("state").GetString(), revision = outcome.GetProperty("revision") };
            }
            default:
                // Any action name not listed above ends here.
                throw new AccountBridgeHostException("bridge.capability_unavailable");
        }
    }

    // ---- role templates ----

    public async Task<object> ReadOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        return new
        {
            schemaVersion = 1,
            sourceRef = governance.Fleet.SourceRef,
            revision = governance.Context.Policy.Revision,
            capabilities = OrganizationCapabilityCatalog.Implemented,
            canManage = OrganizationAuthorizationPolicy.EvaluateManagement(governance.Context).Outcome == OrganizationAuthorizationOutcome.Allowed,
            roles = (governance.Context.Policy.Roles ?? []).Select(role => RoleWire(role, governance.Wire.RoleMetadata.GetValueOrDefault(role.Key))).ToArray(),
        };
    }

    /// <summary>
    /// Creates a role template or changes its display details, once per requestId: the operation
    /// is kept in the account's recovery journal before it is sent, so a request repeated after an
    /// interruption answers the outcome already reached (or sends the same operation again while
    /// it is unknown) instead of applying it twice.
    /// </summary>
    public async Task<object> ManageOfficialFleetRoleTemplatesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        var action = FleetText(payload, "action");
        var roleKey = FleetText(payload, "roleKey");
        // policyRevision is mandatory and must be a 64-bit integer; the change is validated
        // against it and it is sent as expectedRevision, rather than the revision just read.
        var revision = payload.TryGetProperty("policyRevision", out var value) && value.TryGetInt64(out var number) ? number
            : throw new AccountBridgeHostException("official_fleet.invalid_request");
        // Permissions are sorted by capability in ordinal order, so the intent does not depend on
        // the order the front end sent them in; actions other than create carry none.
        var permissions = action == "create"
            ? Read<OrganizationCapabilityPermission[]>(payload, "permissions").OrderBy(p => p.Capability, StringComparer.Ordinal).ToArray() : null;
        // The intent binds the operation to the policy scope and to the actor's authority through
        // ScopeKey and AuthorityBinding; the journal fingerprint is taken from this intent.
        var intent = new OfficialRoleJournalIntent(governance.Fleet.SourceRef, ScopeKey(governance), AuthorityBinding(governance), action,
            revision, roleKey, Optional<int>(payload, "expectedPermissionVersion"), Optional<long>(payload, "expectedMetadataRevision"),
            Read<OfficialRoleMetadataValue>(payload, "metadata"), permissions);
        var existing = (governance.Context.Policy.Roles ?? []).SingleOrDefault(role => role.Key == roleKey);
        // Create starts a role at permission version 1 and metadata revision 1, enabled, with the
        // sorted permissions; any other action raises the existing role's metadata revision, for
        // example from 4 to 5, and leaves the proposal null when roleKey names no role.
        var proposed = action == "create"
            ? new OrganizationRoleDefinition(roleKey, governance.Context.Policy.Scope!, 1, 1, true, permissions!)
            : existing is null ? null : existing with { MetadataRevision = existing.MetadataRevision + 1 };
        return await JournalAsync(context, payload, async session =>
        {
            var requestId = FleetText(payload, "requestId");
            // A first request saves a prepared record whose operation id is derived from the
            // account, the API base and the requestId; a repeat must carry an intent with the same
            // fingerprint, while the raw payload's fingerprint is only kept in the record.
            var record = session.FindRole(requestId);
            if (record is null)
            {
                record = new(requestId, AnnouncementAttemptJournal.RoleOperationId(JournalAccount(context), Settings.ApiBase, requestId), intent,
                    AnnouncementAttemptJournal.RoleFingerprint(intent), BridgeFingerprint(payload), DateTimeOffset.UtcNow, "prepared");
                await session.SaveRoleAsync(record).ConfigureAwait(false);
            }
            else if (record.Fingerprint != AnnouncementAttemptJournal.RoleFingerprint(intent))
                throw new AccountBridgeHostException("official_fleet.request_reused");
            // Validation runs again for prepared and sendStarted records; a record left in unknown
            // skips it and goes straight to sending the same operation again.
            if (record.Phase is "prepared" or "sendStarted")
            {
                // A missing role, or a metadata change whose expected permission version or
                // metadata revision differs from the existing role's, is a conflict without
                // consulting the policy; an absent expectation counts as a mismatch.
                var decision = proposed is null || action == "metadata" && (existing!.PermissionVersion != intent.ExpectedPermissionVersion
                        || existing.MetadataRevision != intent.ExpectedMetadataRevision)
                    ? new(OrganizationAuthorizationOutcome.Conflict, "rolesChanged")
                    : OrganizationAuthorizationValidation.ValidateRoleChange(governance.Context, revision, proposed).Decision;
                if (decision.Outcome != OrganizationAuthorizationOutcome.Allowed)
                {
                    // The refusal is kept as a rejected record, so the same requestId later
                    // answers the same error instead of being judged again.
                    record = record with { Phase = "rejected", Error = decision.Outcome switch
                    {
                        OrganizationAuthorizationOutcome.Conflict => "rolesChanged",
                        OrganizationAuthorizationOutcome.Unavailable => "unavailable",
                        OrganizationAuthorizationOutcome.Invalid => "dataInvalid",
                        _ => "notAllowed",
                    } };
                    await session.SaveRoleAsync(record).ConfigureAwait(false);
                    return RoleOutcome(record);
                }
            }
            // Accepted and rejected are final, and both are answered from the journal without any
            // call.
            if (record.Phase is "accepted" or "rejected") return RoleOutcome(record);
            // sendStarted is saved before the POST, so a record interrupted mid-send is validated
            // and sent again on retry under the same operation id.
            if (record.Phase == "prepared") await session.SaveRoleAsync(record = record with { Phase = "sendStarted" }).ConfigureAwait(false);
            try
            {
                // The journal's operation id, not the caller's requestId, goes to the service, so
                // every resend of one request carries the same id.
                var done = await FleetCallAsync(governance.Session, HttpMethod.Post, "governance/role", new
                {
                    sid = governance.Fleet.Sid, expectedRevision = revision, requestId = record.OperationId,
                    role = RoleWire(proposed!, intent.Metadata),
                }, token).ConfigureAwait(false);
                record = record with { Phase = "accepted", Receipt = new(done.GetProperty("revision").GetInt64(), done.GetProperty("auditSequence").GetInt64()) };
            }
            catch (AccountBridgeHostException refused) when (refused.Code == "official_fleet.policy_changed" && record.Phase == "sendStarted")
            {
                // policy_changed counts as rejected only for a record that is sendStarted at this
                // point; a record retried from unknown falls through to the next handler and stays
                // unknown.
                record = record with { Phase = "rejected", Error = "rolesChanged" };
            }
            catch (AccountBridgeHostException) when (!token.IsCancellationRequested)
            {
                // Any other bridge error leaves the outcome unknown unless the token was
                // cancelled; on cancellation the exception escapes and the last saved phase stays
                // in the journal.
                record = record with { Phase = "unknown", Error = "outcomeUnknown" };
            }
            // An accepted record keeps the service's revision and audit sequence as its receipt.
            await session.SaveRoleAsync(record).ConfigureAwait(false);
            return RoleOutcome(record);
        }, token).ConfigureAwait(false);
    }

    public async Task<object> ReadOfficialFleetRoleTemplateOutcomeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var requestId = FleetText(payload, "requestId");
        // Only reads the journal, after the same requestId format check; an id never seen answers
        // phase none with no error and no receipt.
        return await JournalAsync(context, payload, session => Task.FromResult(session.FindRole(requestId) is { } record
            ? RoleOutcome(record) : new { schemaVersion = 1, requestId, phase = "none", error = (string?)null, receipt = (object?)null }), token)
            .ConfigureAwait(false);
    }

    private static object RoleOutcome(OfficialRoleJournalRecord record) =>
        new { schemaVersion = 1, requestId = record.RequestId, phase = record.Phase, error = record.Error, receipt = (object?)record.Receipt };

    private static object RoleWire(OrganizationRoleDefinition role, OfficialRoleMetadataValue? metadata) =>
        new { role.Key, role.PermissionVersion, role.MetadataRevision, role.Enabled, role.Permissions, metadata };

    // ---- reading and writing the policy ----

    private async Task<FleetMembership> RequireCurrentFleetAsync(FenlariaOAuthSession session, JsonElement payload, CancellationToken token)
    {
        var fleet = await CurrentFleetAsync(session, token).ConfigureAwait(false);
        // When there is no current fleet, or its sourceRef differs from the payload's, the request
        // fails as context_changed, so a request prepared for another organization stops here.
        return fleet is not null && fleet.SourceRef == FleetText(payload, "sourceRef") ? fleet
            : throw new AccountBridgeHostException("official_fleet.context_changed");
    }

    private async Task<FleetGovernance> ReadGovernanceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var session = RequireSession(context);
        var fleet = await RequireCurrentFleetAsync(session, payload, token).ConfigureAwait(false);
        var data = await FleetCallAsync(session, HttpMethod.Get, "governance?sid=" + Uri.EscapeDataString(fleet.Sid), null, token).ConfigureAwait(false);
        FleetGovernanceWire wire;
        // A null body, or one that does not fit the wire shape, is reported as invalid read-model
        // data rather than as a JSON error.
        try { wire = data.Deserialize<FleetGovernanceWire>(GovernanceJson) ?? throw OfficialFleetReadModel.Invalid(); }
        catch (JsonException) { throw OfficialFleetReadModel.Invalid(); }
        // The actor's own entry is left out, so the context's other-member membership and rank
        // evidence lists only the rest; the context is stamped with the current UTC time.
        var others = wire.Members.Where(member => member.Membership.Subject != wire.Actor.Subject).ToArray();
        return new(session, fleet, wire, new(wire.Actor, wire.Root, wire.Policy, DateTimeOffset.UtcNow,
            [.. others.Select(member => member.Membership)], [.. others.Select(member => member.Root)]));
    }

    private static object GovernanceView(FleetGovernance governance)
    {
        // Every implemented capability is evaluated for the actor, so the front end gets each
        // decision and its reason without asking per capability.
        var context = governance.Context;
        return new
        {
            schemaVersion = 1,
            sourceRef = governance.Fleet.SourceRef,
            revision = context.Policy.Revision,
            role = OrganizationRankAuthority.Role(context),
            rankValue = context.Root.RankValue,
            activated = (context.Policy.Activations ?? []).Any(a => !a.Revoked && a.Subject == context.Actor.Subject),
            management = DecisionView(OrganizationAuthorizationPolicy.EvaluateManagement(context)),
            capabilities = OrganizationCapabilityCatalog.Implemented.Select(capability => new
            {
                capability,
                decision = DecisionView(OrganizationAuthorizationPolicy.EvaluateUse(context, capability)),
            }).ToArray(),
        };
    }

    /// <summary>
    /// The outcome name is camel-cased for the wire: Allowed becomes allowed, and Unavailable
    /// becomes unavailable.
    /// </summary>
    private static object DecisionView(OrganizationAuthorizationDecision decision) =>
        new { outcome = JsonNamingPolicy.CamelCase.ConvertName(decision.Outcome.ToString()), reason = decision.Reason };

    /// <summary>
    /// One policy write: the payload's expectedRevision must be the policy's, the policy decides
    /// whether the account may make it, and the service applies it; the answer is the governance
    /// context after it.
    /// </summary>
    private async Task<object> GovernAsync(BridgeAccountContext context, JsonElement payload, string action,
        Func<FleetGovernance, (OrganizationAuthorizationDecision Decision, Dictionary<string, object?> Body)> decide, CancellationToken token)
    {
        var governance = await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false);
        // An absent or null expectedRevision never equals the revision just read, so it fails as
        // policy_changed just like a stale one.
        if (Optional<long>(payload, "expectedRevision") != governance.Context.Policy.Revision)
            throw new AccountBridgeHostException("official_fleet.policy_changed");
        // The decide callbacks may themselves throw invalid_request; a returned decision that is
        // not Allowed throws before anything is posted.
        var (decision, body) = decide(governance);
        RequireAllowed(decision);
        // These keys are set after decide, so they override same-named entries in its body; the
        // revision sent is the one just read and checked.
        body["sid"] = governance.Fleet.Sid;
        body["expectedRevision"] = governance.Context.Policy.Revision;
        if (payload.TryGetProperty("requestId", out var requestId)) body["requestId"] = requestId.GetString();
        await FleetCallAsync(governance.Session, HttpMethod.Post, "governance/" + action, body, token).ConfigureAwait(false);
        // The second read repeats the current-fleet check and reflects the write, giving the
        // caller the new revision for its next expectedRevision.
        return GovernanceView(await ReadGovernanceAsync(context, payload, token).ConfigureAwait(false));
    }

    /// <summary>
    /// A refusal by the policy: denied is official_fleet.not_allowed, stale member evidence
    /// membershipEvidenceStale (retry after the service observed the member again), unavailable
    /// evidence official_fleet.authority_unavailable and a moved policy official_fleet.policy_changed.
    /// </summary>
    private static void RequireAllowed(OrganizationAuthorizationDecision decision)
    {
        if (decision.Outcome == OrganizationAuthorizationOutcome.Allowed) return;
        // The stale-evidence reason is checked first and wins over the outcome; any outcome other
        // than the three named in the switch, such as Invalid, becomes data_invalid.
        throw decision.Reason == OrganizationRankAuthority.StaleReason ? new AccountBridgeHostException(OrganizationRankAuthority.StaleReason, true)
            : decision.Outcome switch
            {
                OrganizationAuthorizationOutcome.Denied => new AccountBridgeHostException("official_fleet.not_allowed"),
                OrganizationAuthorizationOutcome.Unavailable => new AccountBridgeHostException("official_fleet.authority_unavailable", true),
                OrganizationAuthorizationOutcome.Conflict => new AccountBridgeHostException("official_fleet.policy_changed"),
                _ => new AccountBridgeHostException("official_fleet.data_invalid"),
            };
    }

    // ---- the recovery journal ----

    /// <summary>
    /// Runs <paramref name="action"/> in the account's journal of fleet operations for this API
    /// base. A journal this device cannot open or keep is official_fleet.local_recovery_unavailable;
    /// an operation the journal refuses to keep is official_fleet.invalid_request.
    /// </summary>
    private async Task<object> JournalAsync(BridgeAccountContext context, JsonElement payload,
        Func<AnnouncementAttemptJournal.Session, Task<object>> action, CancellationToken token)
    {
        RequireSession(context);
        // The requestId must pass the journal's Hex check with length 32 before the journal is
        // opened, so a malformed id never reaches local storage.
        if (!AnnouncementAttemptJournal.Hex(FleetText(payload, "requestId"), 32)) throw new AccountBridgeHostException("official_fleet.invalid_request");
        try
        {
            // The journal folder sits under this host's data root (where its owner aliases are).
            var root = Path.Combine(Path.GetDirectoryName(_aliases.FilePath)!, "official-fleet-announcement-operations");
            // RunAsync receives the account key, the API base and a callback that re-runs
            // RequireSession, and it hands the action the open journal session.
            return await new AnnouncementAttemptJournal(root).RunAsync(JournalAccount(context), Settings.ApiBase, action, () => RequireSession(context), token)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            throw new AccountBridgeHostException("official_fleet.invalid_request");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Besides InvalidDataException, only these three exception types are mapped; anything
            // else from the journal or the action, including the action's own bridge errors,
            // passes through unchanged.
            throw new AccountBridgeHostException("official_fleet.local_recovery_unavailable", true);
        }
    }

    /// <summary>
    /// Environment, authority and subject are joined with a vertical bar, so a difference in any of
    /// them selects another journal account.
    /// </summary>
    private static string JournalAccount(BridgeAccountContext context) => $"{context.Environment}|{context.Authority}|{context.Subject}";

    private static string ScopeKey(FleetGovernance governance) => Hash(new { schema = "GarreRa.OfficialFleet.Scope.v1", scope = governance.Context.Policy.Scope });

    /// <summary>
    /// The binding hashes the actor's subject, membership epoch, rank proof definition and rank
    /// value, so a change in any of them changes the intent.
    /// </summary>
    private static string AuthorityBinding(FleetGovernance governance) => Hash(new
    {
        schema = "GarreRa.OfficialFleet.Authority.v1",
        subject = governance.Context.Actor.Subject,
        epoch = governance.Context.Actor.MembershipEpoch,
        proof = governance.Context.Root.ProofDefinition,
        rank = governance.Context.Root.RankValue,
    });

    /// <summary>
    /// Hashes the payload's exact raw text, so the same fields with different spacing or order give
    /// a different value.
    /// </summary>
    private static string BridgeFingerprint(JsonElement payload) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload.GetRawText()))).ToLowerInvariant();

    /// <summary>
    /// Lower-case hex SHA-256 of the value serialized with GovernanceJson; each caller's object
    /// carries its own schema tag, so a scope and an authority never hash from the same JSON.
    /// </summary>
    private static string Hash(object value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, GovernanceJson))).ToLowerInvariant();

    private static T Read<T>(JsonElement payload, string name)
    {
        try
        {
            // An absent property, a JSON null that deserializes to null, or a type mismatch all
            // become invalid_request.
            return payload.TryGetProperty(name, out var value) && value.Deserialize<T>(GovernanceJson) is { } read ? read
                : throw new AccountBridgeHostException("official_fleet.invalid_request");
        }
        catch (JsonException) { throw new AccountBridgeHostException("official_fleet.invalid_request"); }
    }

    /// <summary>
    /// Absent and explicit null both read as no value; a present value of the wrong type still
    /// throws invalid_request through Read.
    /// </summary>
    private static T? Optional<T>(JsonElement payload, string name) where T : struct =>
        payload.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? Read<T>(payload, name) : null;
}
