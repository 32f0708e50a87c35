using GarreRa.Core.Services.Login;
using GarreRa.HostRuntime.OfficialFleet;
using GarreRa.HostRuntime.State;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Positional record, so equality compares all four members; Profile and ProfileRead compare by
/// their own equality.
/// </summary>
internal sealed record AccountBridgeOfficialFleetPublicProfile(
  string SourceRef,
  string Sid,
  OfficialFleetProfile Profile,
  AccountBridgeOfficialFleetProfileRead ProfileRead);
