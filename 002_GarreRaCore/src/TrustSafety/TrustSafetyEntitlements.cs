/*
 * Holds the entitlement key that grants moderation of trust and safety reports.
 */
namespace GarreRa.Core.TrustSafety;

public static class TrustSafetyEntitlements
{
    public const string ModerateReports = "trust_safety.moderate_reports";
}
