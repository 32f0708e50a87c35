/*
 * Two records: a presence status made of a sign-in code, a timestamp and an anonymity flag, and
 * that status paired with an OAuth session.
 */
namespace GarreRa.HostRuntime.Auth;

public sealed record FenlariaPresenceStatus(
    int SignInStatus,
    long Timestamp,
    bool Anonymous);

public sealed record FenlariaPresenceStatusResult(
    FenlariaPresenceStatus Status,
    FenlariaOAuthSession ActiveSession);
