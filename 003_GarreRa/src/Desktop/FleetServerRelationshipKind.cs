namespace GarreRa.Desktop;

/// <summary>Where a fleet member is relative to the local player's game server.</summary>
internal enum FleetServerRelationshipKind
{
    /// <summary>
    /// NotInGame is zero, so an unset relationship means not in game.
    /// </summary>
    NotInGame = 0,
    InGame = 1,
    SameServer = 2,
    DifferentServer = 3,
}
