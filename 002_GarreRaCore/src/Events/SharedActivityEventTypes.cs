/*
 * Bit flags for shareable event kinds; All equals 47 because Life uses bit 5.
 */
namespace GarreRa.Core.Events;

[Flags]
public enum SharedActivityEventTypes
{
    None = 0,
    Presence = 1 << 0,
    Server = 1 << 1,
    Ship = 1 << 2,
    Location = 1 << 3,
    Life = 1 << 5,
    All = Presence | Server | Ship | Location | Life
}
