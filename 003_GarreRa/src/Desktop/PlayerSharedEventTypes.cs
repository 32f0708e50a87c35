/*
 * Bit flags for shared player event kinds; All combines every flag except RetiredSquad.
 */
using System;

namespace GarreRa.Desktop;

[Flags]
internal enum PlayerSharedEventTypes
{
    None = 0,
    Presence = 1 << 0,
    Server = 1 << 1,
    Ship = 1 << 2,
    Location = 1 << 3,
    RetiredSquad = 1 << 4,
    Life = 1 << 5,
    All = Presence | Server | Ship | Location | Life
}
