namespace GarreRa.Core.TrustSafety;

/// <summary>
/// One appeal against a sanction. No caller reads its members yet.
/// </summary>
public sealed record SanctionAppealRecordContract;
