/*
 * Immutable value record where only MissionId is required; every other field defaults to null or
 * false.
 */
namespace GarreRa.Core.Events;

public sealed record ContractLogEvidence(
    string MissionId,
    string? ObjectiveId = null,
    string? Contract = null,
    string? DefinitionId = null,
    string? State = null,
    bool Created = false,
    string? Text = null,
    string? PlayerId = null,
    bool ObjectiveUpserted = false);
