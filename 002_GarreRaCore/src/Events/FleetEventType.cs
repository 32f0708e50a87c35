namespace GarreRa.Core.Events;

/// <summary>
/// Kinds of game-log events. Stored history keeps the member name, not the number.
/// </summary>
public enum FleetEventType
{
    PlayerPositionCheckpoint,
    LocalPlayerDeath,
    LocalPlayerRespawn,
    ContractOffer,
    ContractAccepted,
    ContractObjective,
    ContractObjectiveChanged,
    ContractStateChanged,
    ContractEnded,
    GroupContractShared,
    GroupContractInvite,
    GroupContractParticipant,
    GroupContractObjectiveDefinition,
    GroupContractObjectiveProgress,
    GroupContractOutcome
}
