namespace GarreRa.Core.TrustSafety;

/// <summary>
/// One row of the staff appeal queue. No caller reads its members yet.
/// </summary>
public sealed record AdminSanctionAppealSummaryContract;
