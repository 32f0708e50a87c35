namespace GarreRa.Core.TrustSafety;

/// <summary>
/// One entry of a review audit trail. No caller reads its members yet.
/// </summary>
public sealed record ReportAuditEntryContract;
