namespace GarreRa.Core.Locations;

/// <summary>
/// One observed pair of location codes. No caller reads its members yet.
/// </summary>
public sealed record LocationPairObservationContract;
