namespace GarreRa.Core.TrustSafety;

/// <summary>
/// One sanction on an account. No caller reads its members yet.
/// </summary>
public sealed record AccountSanctionContract;
