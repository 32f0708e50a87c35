/*
 * Bundles a visited player's profile document with optional public facts and trade window.
 */
using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Account;

internal sealed record VisitorPersonalProfileResult(PersonalProfileDocumentContract Profile, PersonalProfilePublicFacts? AccountFacts = null, PersonalProfileTradeWindow? TradeWindow = null);
