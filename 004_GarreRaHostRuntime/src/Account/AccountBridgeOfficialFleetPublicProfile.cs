/*
 * Bundles a source reference and sid with an OfficialFleetProfile and its
 * AccountBridgeOfficialFleetProfileRead in one immutable record.
 */
using GarreRa.HostRuntime.OfficialFleet;

namespace GarreRa.HostRuntime.Account;

internal sealed record AccountBridgeOfficialFleetPublicProfile(
  string SourceRef,
  string Sid,
  OfficialFleetProfile Profile,
  AccountBridgeOfficialFleetProfileRead ProfileRead);
