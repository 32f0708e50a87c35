using GarreRa.Core.Serialization;
using GarreRa.Core.Services.Login;
using GarreRa.Core.Utility;
using GarreRa.HostRuntime.State;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Both members are nullable, so either may be absent; callers must check before use.
/// </summary>
internal sealed record AccountBridgeLegacyCredential(
  string? AccountName,
  string? Password);
