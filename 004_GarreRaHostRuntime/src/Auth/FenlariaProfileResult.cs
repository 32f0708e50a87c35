/*
 * Bundles a self-profile contract with an OAuth session in one immutable, value-compared record.
 */
using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaProfileResult(
    FenlariaSelfProfileContract Profile,
    FenlariaOAuthSession ActiveSession);
