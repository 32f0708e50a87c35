
/*
 * Pairs an optional account name and password in one immutable record.
 */
namespace GarreRa.HostRuntime.Account;

internal sealed record AccountBridgeLegacyCredential(
  string? AccountName,
  string? Password);
