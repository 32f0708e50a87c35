/*
 * Immutable records carry a client's contribution of observed location codes, each with its
 * source, and code pairs.
 */
namespace GarreRa.Core.Locations;
public sealed record LocationCodeObservationContract(string Code,LocationCodeSourceContract Source);
public sealed record LocationDataContributionRequestContract(string ClientId,LocationCodeObservationContract[] Codes,LocationPairObservationContract[] Pairs);
