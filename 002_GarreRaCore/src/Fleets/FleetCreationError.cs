/*
 * Reasons fleet creation fails; None, the zero default, means no error.
 */
namespace GarreRa.Core.Fleets;

public enum FleetCreationError
{
    None,
    NameRequired,
    CodeRequired,
    NameInvalid,
    CodeInvalid,
    TimeInvalid,
    TooManyTags,
    SystemRequired
}
