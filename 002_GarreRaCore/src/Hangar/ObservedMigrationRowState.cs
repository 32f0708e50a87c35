/*
 * Per-row comparison outcome stated as what each side actually observed.
 */
namespace GarreRa.Core.Hangar;

public enum ObservedMigrationRowState
{
    SharedFieldsMatch,
    Different,
    NotObservedOnServer,
    NotObservedLocally,
    Ambiguous,
    NotCompared
}
