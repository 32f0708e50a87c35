/*
 * Outcome of comparing one migration row between local and server data.
 */
namespace GarreRa.Core.Hangar;

public enum MigrationRowState
{
    SharedFieldsMatch,
    Different,
    LocalOnly,
    ServerOnly,
    Ambiguous,
    NotCompared
}
