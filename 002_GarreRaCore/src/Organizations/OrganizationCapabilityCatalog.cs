/*
 * Fixed capability names and rank rules turn organization membership and rank proofs into a role
 * and per-capability permissions. CurrentValue and Role both depend on Current, which accepts only
 * fresh rank proofs that match the member. Allows reads the policy's rank rows, or Defaults when
 * the policy has none.
 */
namespace GarreRa.Core.Organizations;
public static class OrganizationCapabilityCatalog
{
    public const string ManageAnnouncements = "announcements.manage";
    public const string ViewAudit = "audit.view";
    public const string ManageRoles = "organization.roles.manage";
    public const string ManageRally = "rally.manage";
    /// <summary>
    /// The lookup is ordinal, so case must match exactly; ManageRally passes here although Legacy
    /// leaves it out.
    /// </summary>
    public static bool IsSupported(string capability)=>Implemented.Contains(capability,StringComparer.Ordinal);
    public static IReadOnlyList<string> Legacy { get; }=Array.AsReadOnly([ManageAnnouncements,ViewAudit,ManageRoles]);
    public static IReadOnlyList<string> Implemented { get; }=Array.AsReadOnly([ManageAnnouncements,ViewAudit,ManageRoles,ManageRally]);
}
public static class OrganizationRankAuthority
{
    public const string LegacyDefinition = "FENLARIA_RSI_UNIQUE_TOP_RANK_V1";
    public const string LegacyBasis = "rsiUniqueTopRank";
    public const string Definition = "FENLARIA_RSI_RANK_V2";
    public const string Basis = "fenlariaRankValue";
    public const string StaleReason = "membershipEvidenceStale";
    /// <summary>
    /// A minimal context with an Available policy state at version 0 is built only so Current can
    /// read now.
    /// </summary>
    public static int? CurrentValue(OrganizationRootEligibilityEvidence proof,OrganizationMembershipEvidence member,DateTimeOffset now)
    {
        var context=new OrganizationAuthorizationContext(member,proof,new(OrganizationPolicyReadState.Available,0,member.Scope,null,null,null,null),now,null,null);
        // Returns null if membership is not Current or not fresh, if the proof has no ObservedAt,
        // or if it is older than 48 hours. For example, a proof observed 49 hours ago gives null
        // even when its ValidUntil is still ahead.
        return member.State!=OrganizationMembershipState.Current||OrganizationAuthorizationValidation.Fresh(member.ObservedAt,member.ValidUntil,now,"membership").Outcome!=OrganizationAuthorizationOutcome.Allowed||proof.ObservedAt is not {} observed||now-observed>TimeSpan.FromHours(48)||!Current(proof,member,context)?null:proof.RankValue;
    }
    /// <summary>
    /// The proof must also use the V2 definition and basis and must not carry StaleReason. It also
    /// needs both timestamps, and they must be fresh at context.Now.
    /// </summary>
    internal static bool Current(OrganizationRootEligibilityEvidence proof,OrganizationMembershipEvidence member,OrganizationAuthorizationContext context)
    {
        // Ranks 1 to 6 must carry Eligible, and the proof must
        // match the member's subject, scope and membership epoch.
        return proof.ProofDefinition==Definition&&proof.Basis==Basis&&proof.RankValue is >=1 and <=6&&proof.State==OrganizationRootEligibilityState.Eligible&&proof.Reason!=StaleReason&&proof.Subject==member.Subject&&proof.Scope==member.Scope&&proof.MembershipEpoch==member.MembershipEpoch&&proof.ObservedAt is {} observed&&proof.ValidUntil is {} validUntil&&OrganizationAuthorizationValidation.Fresh(observed,validUntil,context.Now,"rank").Outcome==OrganizationAuthorizationOutcome.Allowed;
    }
    public static string Role(OrganizationAuthorizationContext context)
    {
        // A context that fails validation is always "member". Current proofs map rank 1 to
        // "leader", 2–3 to "admin", 4 to "editor" and 5–6 to "member". A non-current proof still
        // gives "leader" if it is a V1 proof that passes Root validation.
        return OrganizationAuthorizationValidation.ContextState(context).Outcome!=OrganizationAuthorizationOutcome.Allowed?"member":Current(context.Root,context.Actor,context)switch{true=>context.Root.RankValue switch{1=>"leader",2 or 3=>"admin",4=>"editor",_=>"member"},false=>context.Root.ProofDefinition==LegacyDefinition&&OrganizationAuthorizationValidation.Root(context.Root,context.Actor,context).Outcome==OrganizationAuthorizationOutcome.Allowed?"leader":"member"};
    }
    /// <summary>
    /// Holds only when the activation was made under V1 and the proof is V2.
    /// </summary>
    internal static bool LegacyGrantBinding(OrganizationRootActivation activation,OrganizationRootEligibilityEvidence proof)=>activation.ProofDefinition==LegacyDefinition&&activation.Basis==LegacyBasis&&proof.ProofDefinition==Definition&&proof.Basis==Basis;
}
public static class OrganizationRankPermissions
{
    /// <summary>
    /// Ranks 2 and 3 share the same flags, while 4 and 5 have all three false.
    /// </summary>
    public static IReadOnlyList<OrganizationRankPermission> Defaults { get; }=Array.AsReadOnly(new[]{new OrganizationRankPermission(2,true,false,true),new OrganizationRankPermission(3,true,false,true),new OrganizationRankPermission(4,false,false,false),new OrganizationRankPermission(5,false,false,false)});
    /// <summary>
    /// Null is accepted, and Allows then falls back to Defaults. Otherwise the rows must cover
    /// ranks 2–5 exactly once each, so ranks 2,3,3,5 fail.
    /// </summary>
    public static bool Valid(IReadOnlyList<OrganizationRankPermission>? rows)=>rows==null||(rows.Count==4&&rows.All(r=>r is{RankValue:>=2 and <=5})&&rows.Select(r=>r.RankValue).Distinct().Count()==4);
    /// <summary>
    /// A rank with no row, such as 1, gives false. ManageRoles and any unknown capability also give
    /// false.
    /// </summary>
    public static bool Allows(OrganizationAuthorizationSnapshot policy,int rank,string capability)=>(policy.RankPermissions??Defaults).SingleOrDefault(r=>r.RankValue==rank) is{} row&&capability switch{OrganizationCapabilityCatalog.ManageAnnouncements=>row.Announcements,OrganizationCapabilityCatalog.ManageRally=>row.Rally,OrganizationCapabilityCatalog.ViewAudit=>row.Audit,_=>false};
}
