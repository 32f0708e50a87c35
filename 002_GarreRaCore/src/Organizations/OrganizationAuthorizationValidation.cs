/*
 * Validates organization authorization snapshots and request contexts, and checks proposed policy
 * changes (new grants, revocations and role edits) before they are applied. Each check returns a
 * decision carrying an outcome and a short reason code, and callers return the first decision that
 * is not Allowed. ValidateSnapshotShape checks snapshot fields and activations, then PolicyGraph
 * checks roles and the grant graph. ContextState adds actor, member and root-observation checks
 * plus the actor's membership freshness. The change validators require ContextState and a matching
 * revision first, apply change-specific rules, ask OrganizationAuthorizationPolicy about
 * capabilities, and wrap the result with Change.
 */
namespace GarreRa.Core.Organizations;

public static class OrganizationAuthorizationValidation
{
    /// <summary>
    /// Checks run in a fixed order, so an undefined read state or a negative revision reports
    /// Invalid before an Unavailable read state is considered.
    /// </summary>
    public static OrganizationAuthorizationDecision ValidateSnapshotShape(OrganizationAuthorizationSnapshot snapshot)
    {
        // Enum.IsDefined rejects integers cast into the enum that match no named member.
        if (!Enum.IsDefined(snapshot.ReadState) || snapshot.Revision < 0)
            return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidSnapshot");
        if (snapshot.ReadState == OrganizationPolicyReadState.Unavailable)
            return Decision(OrganizationAuthorizationOutcome.Unavailable, "policyUnavailable");
        if (!ValidScope(snapshot.Scope)) return Decision(OrganizationAuthorizationOutcome.Invalid, "scopeMismatch");
        if (!OrganizationRankPermissions.Valid(snapshot.RankPermissions))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidRankPermissions");
        // A null activation list is treated as empty here and in PolicyGraph.
        var activations = snapshot.Activations ?? [];
        // Every activation needs text fields and a positive version, and ids must be unique by
        // ordinal comparison. Across the whole snapshot at most one unrevoked activation may use a
        // proof definition other than FENLARIA_RSI_RANK_V2, while FENLARIA_RSI_RANK_V2 activations
        // are limited to one unrevoked per subject. Example: unrevoked FENLARIA_RSI_RANK_V2
        // activations for subjects A and B pass, but two for A fail.
        if (activations.Any(a => !Text(a.Id) || a.Version <= 0 || !Text(a.Subject) || !Text(a.MembershipEpoch) ||
                                 !Text(a.Basis) || !Text(a.ProofDefinition)) ||
            activations.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != activations.Count ||
            activations.Count(a => !a.Revoked && a.ProofDefinition != "FENLARIA_RSI_RANK_V2") > 1 ||
            activations.Where(a => !a.Revoked && a.ProofDefinition == "FENLARIA_RSI_RANK_V2")
                .GroupBy(a => a.Subject, StringComparer.Ordinal).Any(g => g.Count() > 1))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidActivationGraph");
        // Reached only after every shape check passes; success yields Allowed with reason
        // "validPolicyGraph".
        return PolicyGraph(snapshot);
    }

    internal static OrganizationAuthorizationDecision ContextState(OrganizationAuthorizationContext context)
    {
        // The snapshot must be fully Allowed before any context field is examined.
        var policy = ValidateSnapshotShape(context.Policy);
        if (policy.Outcome != OrganizationAuthorizationOutcome.Allowed) return policy;
        // Now must carry a zero offset, which Fresh relies on when comparing it with evidence
        // timestamps.
        if (context.Now.Offset != TimeSpan.Zero || context.Actor.Scope != context.Policy.Scope)
            return Decision(OrganizationAuthorizationOutcome.Invalid, "scopeMismatch");
        // Appending the actor lets one uniqueness test catch the actor also listed among required
        // members. Example: required [A] with actor A gives two entries but one distinct subject,
        // so Invalid.
        var subjects = (context.RequiredMembers ?? []).Append(context.Actor).ToArray();
        if (subjects.Select(m => m.Subject).Distinct(StringComparer.Ordinal).Count() != subjects.Length ||
            subjects.Any(m => m.Scope != context.Policy.Scope || !Text(m.Subject)))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidPolicyGraph");
        var roots = context.RequiredRoots ?? [];
        // Root observations must be unique by subject and must not include the actor.
        if (roots.Select(r => r.Subject).Distinct(StringComparer.Ordinal).Count() != roots.Count ||
            roots.Any(r => r.Subject == context.Actor.Subject)) return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidRootObservations");
        // Passing the actor's own subject and epoch means this call tests state, scope, evidence
        // text and freshness; required members are checked only for scope, subject text and
        // uniqueness above.
        return Membership(context.Actor, context.Actor.Subject, context.Actor.MembershipEpoch, context);
    }

    internal static OrganizationAuthorizationDecision Membership(OrganizationMembershipEvidence member, string subject,
        string epoch, OrganizationAuthorizationContext context)
    {
        // Binding problems come first, so evidence for the wrong subject or scope is Invalid even
        // when its state is Unavailable.
        if (!Enum.IsDefined(member.State) || !Text(member.Subject) || member.Subject != subject ||
            member.Scope != context.Policy.Scope)
            return Decision(OrganizationAuthorizationOutcome.Invalid, "membershipBindingInvalid");
        if (member.State == OrganizationMembershipState.Unavailable)
            return Decision(OrganizationAuthorizationOutcome.Unavailable, "membershipUnavailable");
        if (member.State == OrganizationMembershipState.NotCurrent)
            return Decision(OrganizationAuthorizationOutcome.Denied, "notCurrentMember");
        if (!Text(member.MembershipEpoch) || !Text(member.SourceDefinition))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "membershipEvidenceInvalid");
        // An epoch mismatch is Denied rather than Invalid: the evidence is well formed but belongs
        // to a different membership period.
        if (member.MembershipEpoch != epoch)
            return Decision(OrganizationAuthorizationOutcome.Denied, "membershipEpochChanged");
        // The kind "membership" produces reasons "membershipTimeInvalid" or "membershipExpired".
        return Fresh(member.ObservedAt, member.ValidUntil, context.Now, "membership");
    }

    internal static OrganizationAuthorizationDecision Root(OrganizationRootEligibilityEvidence root,
        OrganizationMembershipEvidence member, OrganizationAuthorizationContext context)
    {
        // This reason is tested before the state, so it yields Unavailable even when the state
        // value is undefined.
        if (root.Reason == "membershipEvidenceStale")
            return Decision(OrganizationAuthorizationOutcome.Unavailable, "membershipEvidenceStale");
        if (!Enum.IsDefined(root.State))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "rootEvidenceInvalid");
        // NotCurrent and Unavailable both map to Unavailable.
        if (root.State is OrganizationRootEligibilityState.NotCurrent or OrganizationRootEligibilityState.Unavailable)
            return Decision(OrganizationAuthorizationOutcome.Unavailable, "rootAuthorityUnavailable");
        if (root.State == OrganizationRootEligibilityState.Ineligible)
            return Decision(OrganizationAuthorizationOutcome.Denied, "rootNotEligible");
        // Unlike membership evidence, root timestamps are nullable, and a missing one is Invalid.
        if (!Text(root.Basis) || !Text(root.Subject) || !Text(root.MembershipEpoch) ||
            !Text(root.ProofDefinition) ||
            !root.ObservedAt.HasValue || !root.ValidUntil.HasValue ||
            root.Scope != context.Policy.Scope)
            return Decision(OrganizationAuthorizationOutcome.Invalid, "rootEvidenceInvalid");
        if (root.Subject != member.Subject || root.MembershipEpoch != member.MembershipEpoch)
            return Decision(OrganizationAuthorizationOutcome.Denied, "rootBindingChanged");
        // For FENLARIA_RSI_RANK_V2 proofs only basis "fenlariaRankValue" with RankValue 1 is
        // eligible. Example: RankValue 2 gives Denied "rootNotEligible" even though the state
        // passed the earlier checks.
        if (root.ProofDefinition == "FENLARIA_RSI_RANK_V2" &&
            (root.Basis != "fenlariaRankValue" || root.RankValue != 1))
            return Decision(OrganizationAuthorizationOutcome.Denied, "rootNotEligible");
        return Fresh(root.ObservedAt.Value, root.ValidUntil.Value, context.Now, "rootAuthority");
    }

    internal static OrganizationAuthorizationDecision Fresh(DateTimeOffset observed, DateTimeOffset until,
        DateTimeOffset now, string kind)
    {
        // Both timestamps need a zero offset, a non-empty interval, and an observation not after
        // now. Example: observed 10:00, now 09:59 gives Invalid.
        if (observed.Offset != TimeSpan.Zero || until.Offset != TimeSpan.Zero || until <= observed || observed > now)
            return Decision(OrganizationAuthorizationOutcome.Invalid, kind + "TimeInvalid");
        // The end is exclusive. Example: observed 10:00, until 11:00: now 11:00 gives
        // "<kind>Expired" as Unavailable, while now 10:59 gives Allowed "current".
        return until <= now
            ? Decision(OrganizationAuthorizationOutcome.Unavailable, kind + "Expired")
            : Decision(OrganizationAuthorizationOutcome.Allowed, "current");
    }

    internal static bool ValidScope(OrganizationAuthorizationScope? scope) => scope != null &&
        Text(scope.AuthorityNamespace) && scope.OrganizationId > 0 && Text(scope.Sid);
    /// <summary>
    /// Accepts non-blank strings of at most 256 characters with no leading or trailing whitespace
    /// and no control characters. Example: " a" fails because Trim changes it.
    /// </summary>
    internal static bool Text(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 256 &&
        value == value.Trim() && value.All(c => !char.IsControl(c));
    /// <summary>
    /// The third decision argument is always null for decisions built here.
    /// </summary>
    internal static OrganizationAuthorizationDecision Decision(OrganizationAuthorizationOutcome outcome, string reason) =>
        new(outcome, reason, null);

    /// <summary>
    /// Each capability must be supported, delegation requires use, and capabilities must be unique.
    /// Example: CanUse false with CanDelegate true is rejected.
    /// </summary>
    internal static bool PermissionsValid(IReadOnlyList<OrganizationCapabilityPermission> permissions) =>
        permissions.All(p => OrganizationCapabilityCatalog.IsSupported(p.Capability) &&
            (!p.CanDelegate || p.CanUse)) && permissions.Select(p => p.Capability).Distinct(StringComparer.Ordinal).Count() == permissions.Count;

    private static OrganizationAuthorizationDecision PolicyGraph(OrganizationAuthorizationSnapshot snapshot)
    {
        var roles = snapshot.Roles ?? [];
        var grants = snapshot.Grants ?? [];
        var activations = snapshot.Activations ?? [];
        // Role keys must be unique and valid, every role must be in the snapshot scope, and grant
        // ids must be unique before grants are inspected one by one.
        if (roles.Select(r => r.Key).Distinct(StringComparer.Ordinal).Count() != roles.Count ||
            roles.Any(r => !Text(r.Key) || r.Scope != snapshot.Scope ||
                r.PermissionVersion <= 0 || r.MetadataRevision < 0 || !PermissionsValid(r.Permissions)) ||
            grants.Select(g => g.Id).Distinct(StringComparer.Ordinal).Count() != grants.Count)
            return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidPolicyGraph");
        foreach (var grant in grants)
        {
            // A grant with no parent is a root grant. Root grants need a root activation id and
            // version and no parent version, while delegated grants need the opposite, and each
            // reference must resolve inside this snapshot.
            var root = grant.ParentGrantId == null;
            if (!Text(grant.Id) || grant.Version <= 0 || grant.Scope != snapshot.Scope || !Text(grant.Subject) ||
                !Text(grant.MembershipEpoch) || grant.RolePermissionVersion <= 0 ||
                !roles.Any(r => r.Key == grant.RoleKey) || !PermissionsValid(grant.Ceiling) ||
                root != (grant.RootActivationId != null) || root == grant.ParentGrantVersion.HasValue ||
                root != grant.RootActivationVersion.HasValue ||
                (!root && (grant.ParentGrantVersion <= 0 || !grants.Any(g => g.Id == grant.ParentGrantId))) ||
                (root && (grant.RootActivationVersion <= 0 ||
                    !activations.Any(a => a.Id == grant.RootActivationId))) ||
                (grant.ExpiresAt is { } expiry && expiry.Offset != TimeSpan.Zero))
                return Decision(OrganizationAuthorizationOutcome.Invalid, "invalidGrantGraph");
        }
        // Walks each grant's parent chain with a fresh visited set; revisiting an id means a
        // cycle. Single finds exactly one match because ids are unique and every parent was
        // required to exist.
        foreach (var grant in grants)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = grant;
            while (true)
            {
                if (!seen.Add(current.Id))
                    return Decision(OrganizationAuthorizationOutcome.Invalid, "cyclicGrantGraph");
                if (current.ParentGrantId == null)
                    break;
                current = grants.Single(g => g.Id == current.ParentGrantId);
            }
        }
        return Decision(OrganizationAuthorizationOutcome.Allowed, "validPolicyGraph");
    }

    public static OrganizationPolicyChangeValidation ValidateGrant(OrganizationAuthorizationContext context,
        long expectedRevision, OrganizationGrant proposed, OrganizationMembershipEvidence target)
    {
        var state = ChangeState(context, expectedRevision);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return Change(state, expectedRevision);
        // An id clash is a Conflict and is reported before the draft itself is inspected.
        if ((context.Policy.Grants ?? []).Any(g => g.Id == proposed.Id))
            return Change(Decision(OrganizationAuthorizationOutcome.Conflict, "grantAlreadyExists"), expectedRevision);
        // New grants always start at version 1 and must name the target's subject and the policy
        // scope.
        if (proposed.Subject != target.Subject || proposed.Scope != context.Policy.Scope || proposed.Version != 1)
            return Change(Decision(OrganizationAuthorizationOutcome.Invalid, "grantTargetInvalid"), expectedRevision);
        if (proposed.MembershipEpoch != target.MembershipEpoch)
            return Change(Decision(OrganizationAuthorizationOutcome.Denied, "targetEpochChanged"), expectedRevision);
        // The proposed grant is appended and the whole snapshot revalidated, so its role, parent
        // or activation references and any cycle are checked against the existing graph.
        var candidate = context with
        {
            Policy = context.Policy with { Grants = [.. (context.Policy.Grants ?? []), proposed] }
        };
        state = ValidateSnapshotShape(candidate.Policy);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return Change(state, expectedRevision);
        // Single finds the role because the revalidation required the role key to exist and keys
        // to be unique.
        var role = (context.Policy.Roles ?? []).Single(r => r.Key == proposed.RoleKey);
        // Because && binds tighter than ||, an expiry at or before now denies the grant on its
        // own, whatever the role state.
        if (!role.Enabled || role.PermissionVersion != proposed.RolePermissionVersion ||
            proposed.ExpiresAt is { } expiry && expiry <= context.Now)
            return Change(Decision(OrganizationAuthorizationOutcome.Denied, "grantBindingNotCurrent"), expectedRevision);
        // Each ceiling entry must be usable under the role and may be delegable only if the role
        // allows delegation. Example: role grants x with use only; a ceiling of x with delegate
        // gives Invalid "grantExceedsTemplate".
        if (proposed.Ceiling.Any(p => !role.Permissions.Any(r => r.Capability == p.Capability && r.CanUse &&
            (!p.CanDelegate || r.CanDelegate))))
            return Change(Decision(OrganizationAuthorizationOutcome.Invalid, "grantExceedsTemplate"), expectedRevision);
        var parentId = proposed.ParentGrantId;
        if (parentId != null)
        {
            // A parent whose version moved since the draft was built is a Conflict.
            if ((context.Policy.Grants ?? []).Single(g => g.Id == parentId).Version != proposed.ParentGrantVersion)
                return Change(Decision(OrganizationAuthorizationOutcome.Conflict, "delegationParentChanged"), expectedRevision);
        }
        else
        {
            // A root grant must come from an unrevoked activation owned by the actor at the same
            // version and membership epoch; with Eligible root evidence its basis and proof
            // definition must also match that evidence.
            var activation = (context.Policy.Activations ?? []).Single(a => a.Id == proposed.RootActivationId);
            if (activation.Version != proposed.RootActivationVersion || activation.Subject != context.Actor.Subject ||
                activation.MembershipEpoch != context.Actor.MembershipEpoch || activation.Revoked ||
                context.Root.State == OrganizationRootEligibilityState.Eligible &&
                (activation.Basis != context.Root.Basis || activation.ProofDefinition != context.Root.ProofDefinition))
                return Change(Decision(OrganizationAuthorizationOutcome.Denied, "rootProvenanceNotOwned"), expectedRevision);
        }
        // The final capability decision comes from the delegation policy for the target, the
        // ceiling and the parent.
        return Change(OrganizationAuthorizationPolicy.EvaluateDelegation(context, target, proposed.Ceiling, proposed.ParentGrantId), expectedRevision);
    }

    public static OrganizationPolicyChangeValidation ValidateRevoke(OrganizationAuthorizationContext context,
        long expectedRevision, string grantId)
    {
        var state = ChangeState(context, expectedRevision);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return Change(state, expectedRevision);
        // A missing grant is Invalid and no affected ids are returned.
        var grant = (context.Policy.Grants ?? []).SingleOrDefault(g => g.Id == grantId);
        if (grant == null) return Change(Decision(OrganizationAuthorizationOutcome.Invalid, "grantMissing"), expectedRevision);
        var authority = CanAffectGrant(context, grant);
        // Affected ids, the grant and all its descendants, are returned only when revocation is
        // allowed.
        return Change(authority, expectedRevision, authority.Outcome == OrganizationAuthorizationOutcome.Allowed ? Descendants(context, [grant.Id]) : []);
    }

    public static OrganizationPolicyChangeValidation ValidateRoleChange(OrganizationAuthorizationContext context,
        long expectedRevision, OrganizationRoleDefinition proposed)
    {
        var state = ChangeState(context, expectedRevision);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return Change(state, expectedRevision);
        if (!Text(proposed.Key) || proposed.Scope != context.Policy.Scope || proposed.PermissionVersion <= 0 ||
            proposed.MetadataRevision < 0 || !PermissionsValid(proposed.Permissions))
            return Change(Decision(OrganizationAuthorizationOutcome.Invalid, "roleDraftInvalid"), expectedRevision);
        var role = (context.Policy.Roles ?? []).SingleOrDefault(r => r.Key == proposed.Key);
        // A permission change is a new role, a toggle of Enabled, or a different permission set.
        var permissionChange = role == null || role.Enabled != proposed.Enabled || !SamePermissions(role.Permissions, proposed.Permissions);
        // Example: existing PermissionVersion 3, MetadataRevision 5. A permission change needs
        // PermissionVersion 4 and MetadataRevision 5 or 6; a metadata-only change needs 3 and
        // exactly 6. New roles need 1 with metadata 0 or 1. The cast makes the addition happen in
        // long.
        if (role == null
                ? proposed.PermissionVersion != 1 || proposed.MetadataRevision is < 0 or > 1
                : proposed.PermissionVersion != (long)role.PermissionVersion + (permissionChange ? 1 : 0) ||
                  proposed.MetadataRevision < role.MetadataRevision ||
                  proposed.MetadataRevision - role.MetadataRevision > 1 ||
                  !permissionChange && proposed.MetadataRevision == role.MetadataRevision)
            return Change(Decision(OrganizationAuthorizationOutcome.Invalid, "roleVersionInvalid"), expectedRevision);
        // Only permission changes affect grants: every grant using the role plus all of its
        // descendants.
        var affected = permissionChange ? Descendants(context, (context.Policy.Grants ?? []).Where(g => g.RoleKey == proposed.Key).Select(g => g.Id)) : [];
        // Rights needed are the union of old permissions and, if enabled, new ones that are
        // usable, each required with use and delegate. Example: old {a,b}, new {b,c} gives
        // {a,b,c}; disabling gives {a,b}.
        var requested = permissionChange
            ? (role?.Permissions ?? [])
                .Concat(proposed.Enabled ? proposed.Permissions : [])
                .Where(p => p.CanUse).Select(p => p.Capability).Distinct(StringComparer.Ordinal)
                .Select(id => new OrganizationCapabilityPermission(id, true, true)).ToArray()
            : [];
        var authority = EvaluateRoleChangeAuthority(context, requested, affected);
        if (authority.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return Change(authority, expectedRevision);
        // Revalidation is flagged only when permissions change and at least one grant is affected.
        return Change(Decision(OrganizationAuthorizationOutcome.Allowed,
            permissionChange ? "rolePermissionRevalidationRequired" : "roleMetadataChange"),
            expectedRevision, affected, permissionChange && affected.Count > 0);
    }

    public static OrganizationAuthorizationDecision EvaluateRoleChangeAuthority(
        OrganizationAuthorizationContext context, IReadOnlyList<OrganizationCapabilityPermission> requiredRights,
        IReadOnlyList<string> affectedGrantIds)
    {
        // Public entry point, so the context is fully revalidated here even when called from
        // ValidateRoleChange.
        var state = ContextState(context);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return state;
        var grants = context.Policy.Grants ?? [];
        // Bounds the request: no more rights than implemented capabilities, no more ids than
        // grants, each right with use and delegate, valid permissions, and unique existing grant
        // ids.
        if (requiredRights == null || affectedGrantIds == null ||
            requiredRights.Count > OrganizationCapabilityCatalog.Implemented.Count ||
            affectedGrantIds.Count > grants.Count ||
            requiredRights.Any(p => p is not { CanUse: true, CanDelegate: true }) ||
            !PermissionsValid(requiredRights) ||
            affectedGrantIds.Distinct(StringComparer.Ordinal).Count() != affectedGrantIds.Count ||
            affectedGrantIds.Any(id => !Text(id) || !grants.Any(g => g.Id == id)))
            return Decision(OrganizationAuthorizationOutcome.Invalid, "roleAuthorityRequestInvalid");
        // Management authority comes first, then assignment of the rights if any are requested,
        // then each affected grant; the first non-Allowed decision is returned.
        state = Manage(context);
        if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return state;
        if (requiredRights.Count > 0)
        {
            state = CanAssign(context, requiredRights);
            if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return state;
        }
        foreach (var id in affectedGrantIds)
        {
            state = CanAffectGrant(context, grants.Single(g => g.Id == id));
            if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return state;
        }
        return Decision(OrganizationAuthorizationOutcome.Allowed, "roleAuthorityCurrent");
    }

    private static OrganizationAuthorizationDecision ChangeState(OrganizationAuthorizationContext context, long expected)
    {
        var state = ContextState(context);
        // A revision mismatch becomes Conflict only after the context itself is Allowed.
        return state.Outcome != OrganizationAuthorizationOutcome.Allowed ? state :
            expected == context.Policy.Revision ? state : Decision(OrganizationAuthorizationOutcome.Conflict, "policyRevisionChanged");
    }

    private static OrganizationAuthorizationDecision Manage(OrganizationAuthorizationContext context)
    {
        // FENLARIA_RSI_RANK_V2 roots are judged solely by management evaluation.
        if (context.Root.ProofDefinition == "FENLARIA_RSI_RANK_V2")
            return OrganizationAuthorizationPolicy.EvaluateManagement(context);
        var control = OrganizationAuthorizationPolicy.EvaluateRootControl(context, OrganizationRootControl.Delegate);
        if (control.Outcome == OrganizationAuthorizationOutcome.Allowed) return control;
        var use = OrganizationAuthorizationPolicy.EvaluateUse(context, "organization.roles.manage");
        // If use is Denied while root control was Unavailable, the Unavailable decision is
        // returned, so a temporary evidence gap is not reported as a denial.
        return use.Outcome == OrganizationAuthorizationOutcome.Denied &&
               control.Outcome == OrganizationAuthorizationOutcome.Unavailable ? control : use;
    }

    private static OrganizationAuthorizationDecision CanAssign(OrganizationAuthorizationContext context,
        IReadOnlyList<OrganizationCapabilityPermission> requested)
    {
        // All rights are first tried together without a parent grant.
        var direct = OrganizationAuthorizationPolicy.EvaluateDelegation(context, context.Actor, requested);
        if (direct.Outcome == OrganizationAuthorizationOutcome.Allowed) return direct;
        // Otherwise each right must be delegable through some grant the actor holds. Unavailable
        // replaces the direct result but is never replaced by a later Denied. Example: grant G1
        // delegates a and G2 delegates b, so {a,b} is allowed. With no actor grants the direct
        // decision is returned.
        foreach (var permission in requested)
        {
            var state = direct;
            foreach (var parent in (context.Policy.Grants ?? []).Where(g => g.Subject == context.Actor.Subject))
            {
                var evaluated = OrganizationAuthorizationPolicy.EvaluateDelegation(context, context.Actor, [permission], parent.Id);
                if (evaluated.Outcome == OrganizationAuthorizationOutcome.Allowed) { state = evaluated; break; }
                if (evaluated.Outcome == OrganizationAuthorizationOutcome.Unavailable) state = evaluated;
            }
            if (state.Outcome != OrganizationAuthorizationOutcome.Allowed) return state;
        }
        return Decision(OrganizationAuthorizationOutcome.Allowed, "capabilitiesDelegable");
    }

    private static OrganizationAuthorizationDecision CanAffectGrant(OrganizationAuthorizationContext context,
        OrganizationGrant affected)
    {
        // FENLARIA_RSI_RANK_V2 roots bypass provenance and use management evaluation.
        if (context.Root.ProofDefinition == "FENLARIA_RSI_RANK_V2")
            return OrganizationAuthorizationPolicy.EvaluateManagement(context);
        var root = OrganizationAuthorizationPolicy.EvaluateRootControl(context, OrganizationRootControl.Delegate);
        if (root.Outcome == OrganizationAuthorizationOutcome.Allowed) return root;
        // The walk starts from the affected grant's parent, so owning the grant itself is not
        // enough; the nearest ancestor owned by the actor decides, checking the grant's usable
        // ceiling under that ancestor.
        var current = affected;
        while (current.ParentGrantId is { } parentId)
        {
            var parent = (context.Policy.Grants ?? []).Single(g => g.Id == parentId);
            if (parent.Subject == context.Actor.Subject)
                return OrganizationAuthorizationPolicy.EvaluateDelegation(context, context.Actor,
                    [.. affected.Ceiling.Where(p => p.CanUse)], parent.Id);
            current = parent;
        }
        // With no owned ancestor, an Unavailable root decision is passed on; otherwise the result
        // is Denied.
        return root.Outcome == OrganizationAuthorizationOutcome.Unavailable
            ? root
            : Decision(OrganizationAuthorizationOutcome.Denied, "grantProvenanceNotOwned");
    }

    private static bool SamePermissions(IReadOnlyList<OrganizationCapabilityPermission> left,
        IReadOnlyList<OrganizationCapabilityPermission> right) =>
        left.Count == right.Count && left.All(right.Contains);

    private static IReadOnlyList<string> Descendants(OrganizationAuthorizationContext context,
        IEnumerable<string> seeds)
    {
        // Seeds are included in the result. Passes repeat until no grant is added, so children
        // listed before their parents are picked up on a later pass.
        var result = seeds.ToHashSet(StringComparer.Ordinal);
        int count;
        do
        {
            count = result.Count;
            foreach (var grant in context.Policy.Grants ?? []) if (grant.ParentGrantId is { } parent && result.Contains(parent)) result.Add(grant.Id);
        } while (count != result.Count);
        // Ordinal sorting gives callers a stable order.
        return Array.AsReadOnly(result.OrderBy(id => id, StringComparer.Ordinal).ToArray());
    }

    private static OrganizationPolicyChangeValidation Change(OrganizationAuthorizationDecision decision,
        long revision, IReadOnlyList<string>? affected = null, bool revalidate = false) =>
        new(decision, revision, affected ?? [], revalidate);
}
