/*
 * Whether a migration data source was read fully, partly, or not.
 */
namespace GarreRa.Core.Hangar;

public enum MigrationSourceState
{
    Complete,
    Unavailable,
    Partial
}
