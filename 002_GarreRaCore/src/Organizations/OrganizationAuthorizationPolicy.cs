/*
 * Decides whether an organization actor may exercise root controls, use a capability, delegate
 * capabilities to another member, or manage the organization. Each outcome comes back as an
 * OrganizationAuthorizationDecision carrying an outcome and a reason code. Every public entry
 * point first runs the shared context-state check and returns that decision unchanged when it is
 * not Allowed. Use, delegation and management all rely on EvaluateRootControl with the Delegate
 * action for leader authority. Grant-based paths go through EvaluateGrant, which walks a grant's
 * parent chain up to the root activation that issued it. Policy lists that are null are treated as
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreRa.Core.Organizations;

/// <summary>
/// Pairs a decision with the policy revision it was made against and the ids of grants it touches;
/// grant revalidation is off unless set.
/// </summary>
public sealed record OrganizationPolicyChangeValidation(
    OrganizationAuthorizationDecision Decision,
    long ExpectedRevision,
    IReadOnlyList<string> AffectedGrantIds,
    bool RequiresGrantRevalidation = false);
public static class OrganizationAuthorizationPolicy
{
    /// <summary>
    /// Checks that the actor holds the root and may perform the given root control. Non-delegate
    /// actions succeed once the root check passes; only Delegate also needs a live activation bound
    /// to the actor's current membership epoch and to the root's basis and proof definition.
    /// </summary>
    public static OrganizationAuthorizationDecision EvaluateRootControl(
        OrganizationAuthorizationContext context,
        OrganizationRootControl action)
    {
        var contextState = OrganizationAuthorizationValidation.ContextState(context);
        if (contextState.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return contextState;
        if (!Enum.IsDefined(action))
            return new OrganizationAuthorizationDecision(
                OrganizationAuthorizationOutcome.Invalid,
                "unknownRootControl");

        var root = OrganizationAuthorizationValidation.Root(
            context.Root,
            context.Actor,
            context);
        if (root.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return root;
        // For Repair, the reason separates a currently verified rank-1 leader with no activation
        // record at all, revoked ones included, from every other allowed case; the outcome is
        // Allowed either way.
        if (action != OrganizationRootControl.Delegate)
            return new(
                OrganizationAuthorizationOutcome.Allowed,
                action == OrganizationRootControl.Repair &&
                    OrganizationRankAuthority.Current(
                        context.Root,
                        context.Actor,
                        context) &&
                    context.Root.RankValue == 1 &&
                    !(context.Policy.Activations ?? []).Any(a =>
                        a.Subject == context.Actor.Subject)
                        ? "rootNeverActivated"
                        : "explicitRootControl");
        // SingleOrDefault throws if more than one unrevoked activation matches this subject and
        // proof definition.
        var activation = (context.Policy.Activations ?? []).SingleOrDefault(a =>
            !a.Revoked &&
            a.Subject == context.Actor.Subject &&
            a.ProofDefinition == context.Root.ProofDefinition);
        // A matching activation from another membership epoch or basis counts as not current: an
        // activation at epoch 3 fails once the actor's membership is at epoch 4.
        if (activation == null ||
            activation.Subject != context.Actor.Subject ||
            activation.MembershipEpoch !=
                context.Actor.MembershipEpoch ||
            activation.Basis != context.Root.Basis ||
            activation.ProofDefinition != context.Root.ProofDefinition)
            return new(
                OrganizationAuthorizationOutcome.Denied,
                "rootActivationNotCurrent");
        return new(
            OrganizationAuthorizationOutcome.Allowed,
            "explicitRootDelegation");
    }

    /// <summary>
    /// Decides whether the actor may use a capability, trying in order leader authority, rank
    /// permissions, then the actor's own grants.
    /// </summary>
    public static OrganizationAuthorizationDecision EvaluateUse(
        OrganizationAuthorizationContext context,
        string capability)
    {
        var contextState = OrganizationAuthorizationValidation.ContextState(
            context);
        if (contextState.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return contextState;
        if (!OrganizationCapabilityCatalog.IsSupported(capability))
            return new(
                OrganizationAuthorizationOutcome.Invalid,
                "unsupportedCapability");
        // A rank-1 root never falls through to rank permissions or grants: it is allowed only
        // through root delegation, and otherwise the root-control denial is returned as it stands.
        if (context.Root.RankValue == 1)
        {
            var root = EvaluateRootControl(
                context,
                OrganizationRootControl.Delegate);
            if (root.Outcome != OrganizationAuthorizationOutcome.Allowed)
                return root;
            return new(
                OrganizationAuthorizationOutcome.Allowed,
                "activatedLeader");
        }
        // RankValue is read with the null-forgiving operator and .Value, which throws if it is
        // null at this point.
        if (OrganizationRankAuthority.Current(
                context.Root,
                context.Actor,
                context) &&
            OrganizationRankPermissions.Allows(
                context.Policy,
                context.Root.RankValue!.Value,
                capability))
            return new(
                OrganizationAuthorizationOutcome.Allowed,
                "rankDerivedAdmin");
        // Default result when no grant decides: stale membership evidence on the root yields
        // Unavailable instead of Denied.
        var unavailable = context.Root.Reason == "membershipEvidenceStale"
            ? new OrganizationAuthorizationDecision(
                OrganizationAuthorizationOutcome.Unavailable,
                "membershipEvidenceStale")
            : new OrganizationAuthorizationDecision(
                OrganizationAuthorizationOutcome.Denied,
                "notGranted");
        // Only the actor's grants whose ceiling offers the capability for use are tried. The first
        // Allowed or Invalid result wins, an Unavailable result replaces the default, and Denied
        // results are skipped; grants yielding Unavailable and then Denied return that
        // Unavailable.
        foreach (var grant in (context.Policy.Grants ?? [])
            .Where(g => g.Subject == context.Actor.Subject &&
                g.Ceiling.Any(p => p.Capability == capability && p.CanUse)))
        {
            var decision = EvaluateGrant(context, grant, capability, false);
            if (decision.Outcome is OrganizationAuthorizationOutcome.Allowed
                or OrganizationAuthorizationOutcome.Invalid)
                return decision;
            if (decision.Outcome == OrganizationAuthorizationOutcome.Unavailable)
                unavailable = decision;
        }
        return unavailable;
    }

    /// <summary>
    /// Decides whether the actor may hand the requested capabilities to the target member, either
    /// directly from root authority or bounded by one of the actor's own grants.
    /// </summary>
    public static OrganizationAuthorizationDecision EvaluateDelegation(
        OrganizationAuthorizationContext context,
        OrganizationMembershipEvidence target,
        IReadOnlyList<OrganizationCapabilityPermission> requested,
        string? parentGrantId = null)
    {
        var contextState = OrganizationAuthorizationValidation.ContextState(
            context);
        if (contextState.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return contextState;
        // Under FENLARIA_RSI_RANK_V2 only a currently verified rank-1 leader may delegate at all,
        // including from a parent grant.
        if (context.Root.ProofDefinition == "FENLARIA_RSI_RANK_V2" &&
            !OrganizationRankAuthority.Current(context.Root, context.Actor, context))
            return new(OrganizationAuthorizationOutcome.Unavailable, "rankUnavailable");
        if (context.Root.ProofDefinition == "FENLARIA_RSI_RANK_V2" &&
            context.Root.RankValue != 1)
            return new(OrganizationAuthorizationOutcome.Denied, "verifiedLeaderRequired");
        // Every requested permission must be usable, and an empty request is Invalid rather than
        // trivially allowed.
        if (requested.Count == 0 ||
            !OrganizationAuthorizationValidation.PermissionsValid(requested) ||
            requested.Any(p => !p.CanUse))
            return new(OrganizationAuthorizationOutcome.Invalid,
                "invalidDelegationCapabilities");
        // The target is validated against its own subject and epoch, so this tests the target's
        // evidence state, not a grant binding.
        var membership = OrganizationAuthorizationValidation.Membership(
            target,
            target.Subject,
            target.MembershipEpoch,
            context);
        if (membership.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return membership;
        // Without a parent grant, delegation needs the actor's root delegation right.
        if (parentGrantId is null)
            return EvaluateRootControl(context, OrganizationRootControl.Delegate);

        // SingleOrDefault throws if two grants share this id.
        var parent = (context.Policy.Grants ?? []).SingleOrDefault(
            g => g.Id == parentGrantId);
        if (parent == null)
            return new(OrganizationAuthorizationOutcome.Invalid,
                "delegationParentMissing");
        if (parent.Subject != context.Actor.Subject)
            return new(OrganizationAuthorizationOutcome.Denied,
                "delegationParentNotOwned");
        // Each requested capability is checked along the parent's whole chain with delegation
        // required at every link, the parent itself included; the first failure is returned.
        foreach (var permission in requested)
        {
            var decision = EvaluateGrant(context, parent,
                permission.Capability, true);
            if (decision.Outcome != OrganizationAuthorizationOutcome.Allowed)
                return decision;
        }
        // The parent grant id travels with the decision.
        return new(OrganizationAuthorizationOutcome.Allowed,
            "boundedDelegation", parent.Id);
    }

    /// <summary>
    /// Limited to a verified rank-1 leader with a live root activation. Stale evidence and an
    /// unverified rank both report Unavailable, while a verified non-leader rank is Denied.
    /// </summary>
    public static OrganizationAuthorizationDecision EvaluateManagement(
        OrganizationAuthorizationContext context)
    {
        var contextState = OrganizationAuthorizationValidation.ContextState(
            context);
        if (contextState.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return contextState;
        if (context.Root.Reason == "membershipEvidenceStale")
            return new(OrganizationAuthorizationOutcome.Unavailable,
                "membershipEvidenceStale");
        if (!OrganizationRankAuthority.Current(context.Root, context.Actor, context))
            return new(OrganizationAuthorizationOutcome.Unavailable,
                "rankUnavailable");
        if (context.Root.RankValue != 1)
            return new(OrganizationAuthorizationOutcome.Denied,
                "verifiedLeaderRequired");
        return EvaluateRootControl(context, OrganizationRootControl.Delegate);
    }

    /// <summary>
    /// Walks from the leaf grant up through ParentGrantId to the root grant, checking each link. It
    /// then checks the root activation that issued the chain and the root standing of that
    /// activation's subject, returning Allowed with the leaf id only if every check passes.
    /// </summary>
    private static OrganizationAuthorizationDecision EvaluateGrant(
        OrganizationAuthorizationContext context,
        OrganizationGrant leaf,
        string capability,
        bool requireDelegation)
    {
        var current = leaf;
        while (true)
        {
            // Expiry is inclusive: a grant whose ExpiresAt equals context.Now is already denied.
            if (current.Revoked ||
                current.ExpiresAt is { } expiresAt && expiresAt <= context.Now)
                return new(OrganizationAuthorizationOutcome.Denied,
                    "grantRevokedOrExpired");
            // Single throws if the role key is missing or duplicated. The binding must match the
            // role's current PermissionVersion, so a grant bound at version 2 fails once the role
            // is at version 3.
            var role = (context.Policy.Roles ?? []).Single(
                r => r.Key == current.RoleKey);
            if (!role.Enabled ||
                role.PermissionVersion != current.RolePermissionVersion)
                return new(OrganizationAuthorizationOutcome.Denied,
                    "roleDisabledOrBindingStale");
            var ceiling = current.Ceiling.SingleOrDefault(
                p => p.Capability == capability);
            var roleEntry = role.Permissions.SingleOrDefault(
                p => p.Capability == capability);
            // The leaf needs only use rights unless delegation is requested, while every ancestor
            // must also allow delegation on both its ceiling and the role entry. For a leaf L
            // under parent P with requireDelegation false, L needs CanUse and P needs CanUse and
            // CanDelegate.
            var requireTransfer = requireDelegation || current.Id != leaf.Id;
            if (ceiling == null ||
                roleEntry == null ||
                !ceiling.CanUse ||
                !roleEntry.CanUse ||
                requireTransfer && (!ceiling.CanDelegate || !roleEntry.CanDelegate))
                return new(OrganizationAuthorizationOutcome.Denied,
                    "capabilityNotDelegated");
            // The issuer's evidence is the actor's own when the subjects match, otherwise the
            // RequiredMembers entry; a missing entry gives Unavailable rather than Denied.
            var issuer = current.Subject == context.Actor.Subject
                ? context.Actor
                : (context.RequiredMembers ?? []).SingleOrDefault(
                    m => m.Subject == current.Subject);
            if (issuer == null)
                return new(OrganizationAuthorizationOutcome.Unavailable,
                    "ancestorMembershipUnavailable");
            // Membership is checked against the epoch recorded on the grant, not the issuer's
            // current epoch.
            var membership = OrganizationAuthorizationValidation.Membership(
                issuer,
                current.Subject,
                current.MembershipEpoch,
                context);
            if (membership.Outcome != OrganizationAuthorizationOutcome.Allowed)
                return membership;
            if (current.ParentGrantId == null)
                break;
            // Single throws when the parent id is absent from the policy. A parent whose Version
            // differs from the version the child recorded is stale.
            var parent = (context.Policy.Grants ?? []).Single(
                g => g.Id == current.ParentGrantId);
            if (parent.Version != current.ParentGrantVersion)
                return new(OrganizationAuthorizationOutcome.Denied,
                    "parentBindingStale");
            current = parent;
        }

        // Here current is the chain's root grant; its activation must exist (Single throws
        // otherwise), be unrevoked and still be at the bound version.
        var activation = (context.Policy.Activations ?? []).Single(
            a => a.Id == current.RootActivationId);
        if (activation.Revoked || activation.Version !=
                current.RootActivationVersion)
            return new(OrganizationAuthorizationOutcome.Denied,
                "rootActivationRevokedOrChanged");
        var rootIssuer = activation.Subject == context.Actor.Subject
            ? context.Actor
            : (context.RequiredMembers ?? []).SingleOrDefault(
                m => m.Subject == activation.Subject);
        if (rootIssuer == null)
            return new(OrganizationAuthorizationOutcome.Unavailable,
                "rootMembershipUnavailable");
        var rootMembership = OrganizationAuthorizationValidation.Membership(
            rootIssuer,
            activation.Subject,
            activation.MembershipEpoch,
            context);
        if (rootMembership.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return rootMembership;

        // Root evidence for the activation's subject comes from RequiredRoots, falling back to
        // context.Root when none matches.
        var requiredRoot = (context.RequiredRoots ?? []).SingleOrDefault(
            r => r.Subject == rootIssuer.Subject) ?? context.Root;
        var rootDecision = OrganizationAuthorizationValidation.Root(
            requiredRoot,
            rootIssuer,
            context);
        if (rootDecision.Outcome != OrganizationAuthorizationOutcome.Allowed)
            return rootDecision;
        // A basis or proof-definition mismatch with the root evidence is tolerated only when
        // LegacyGrantBinding accepts the activation and root pair.
        if ((activation.Basis != requiredRoot.Basis ||
            activation.ProofDefinition != requiredRoot.ProofDefinition) &&
            !OrganizationRankAuthority.LegacyGrantBinding(
                activation,
                requiredRoot))
            return new(OrganizationAuthorizationOutcome.Denied,
                "rootActivationBindingStale");
        return new(OrganizationAuthorizationOutcome.Allowed,
            "effectiveGrant", leaf.Id);
    }
}
