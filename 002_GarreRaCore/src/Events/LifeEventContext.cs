/*
 * Context of a life event, with Unknown as the zero default.
 */
namespace GarreRa.Core.Events;

public enum LifeEventContext
{
    Unknown,
    SafeZoneMedicalResponse,
    Incapacitated,
}
